/*
 * Keeps one MessageReflectionField for each public instance field of MessageProxy, built once when
 * the class is first used, so the copy loops in MessageProxy do not repeat reflection. Each entry
 * records whether the field carries MessageGet or MessageGetSet. If it does, the entry also holds
 * the Message property of exactly the same name, which is null when Message has none.
 */
using MQExplorer.MQ;
using System.Linq;
using System.Reflection;
using System.Messaging;

namespace MessageProxyLib.Utils
{
  public static class MessageProxyFieldRepository
  {

    public static MessageReflectionField[] AllFields = typeof(MessageProxy).GetFields(BindingFlags.Instance | BindingFlags.Public).Select(field => new MessageReflectionField(field)).ToArray();
  }

  public class MessageReflectionField
  {
    FieldInfo fieldInfo;
    public bool HasGetSetAttribute = false;
    public PropertyInfo PropertyInfo = null;

    public MessageReflectionField(FieldInfo fieldInfo)
    {
      this.fieldInfo = fieldInfo;
      this.HasGetSetAttribute = fieldInfo.GetCustomAttributes(typeof(MessageGetSet), false).Length > 0 || fieldInfo.GetCustomAttributes(typeof(MessageGet), false).Length > 0;
      if (this.HasGetSetAttribute)
      {
        // Looked up by the exact field name, whereas FillMessageUsingReflection upper-cases the
        // first letter first.
        this.PropertyInfo = typeof(Message).GetProperty(fieldInfo.Name);
      }
    }

    public object GetValue(MessageProxy messageProxy)
    {
      return fieldInfo.GetValue(messageProxy);
    }

    public void SetValue(MessageProxy messageProxy, object value)
    {
      fieldInfo.SetValue(messageProxy, value);
    }
  }
}
