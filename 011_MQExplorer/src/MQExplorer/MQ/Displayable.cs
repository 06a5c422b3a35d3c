/*
 * Attribute for properties or fields that carries a display label, a size and an optional property
 * name. Size reports the stored value plus 10, so Displayable("Queue", 20) gives Size 30;
 * PropertyName stays null when the two-argument constructor is used.
 */
using System;

namespace MQExplorer.MQ
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class Displayable : Attribute
    {
        private string displayName;
        private int size;
        private string propertyName;

        public Displayable(string displayName, int size)
        {
            this.displayName  = displayName;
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
            get { return size + 10; }
        }

        public string PropertyName
        {
        	get { return propertyName; }
        }
    }
}
