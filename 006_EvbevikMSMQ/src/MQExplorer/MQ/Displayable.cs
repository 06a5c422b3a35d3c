/*
 * Attribute that gives a field or property a display caption, a width and, optionally, the name of
 * a property it stands for.
 */
using System;


namespace MQExplorer.MQ
{
  [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
  public class Displayable : Attribute
  {
    string displayName;
    int size;
    string propertyName;

    public Displayable(string displayName, int size)
    {
      this.displayName = displayName;
      this.size = size;
    }

    public Displayable(string displayName, int size, string propertyName)
      : this(displayName, size)
    {
      this.propertyName = propertyName;
    }

    public string DisplayName
    {
      get { return displayName; }
    }

    public int Size
    {
      // Adds 10 to the width given to the constructor, so Displayable("Priority", 60) reports 70.
      get { return size + 10; }
    }

    public string PropertyName
    {
      get { return propertyName; }
    }
  }
}
