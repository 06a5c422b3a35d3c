/*
 * Wraps each public instance field of MessageProxy for reflection access, building the table once
 * in a static initializer. Each wrapper records whether the field carries MessageGet or
 * MessageGetSet. For such fields it also finds the System.Messaging Message property with the same
 * name. This lets values be matched between a Message and a proxy by name.
 */
using System.Linq;
using System.Messaging;
using System.Reflection;
using MQExplorer.MQ;

namespace MessageProxyLib.Utils
{
    class MessageProxyFieldRepository
    {
        public static MessageReflectionField[] AllFields = typeof(MessageProxy).GetFields(BindingFlags.Instance | BindingFlags.Public)
            .Select(field => new MessageReflectionField(field))
            .ToArray();
    }

    class MessageReflectionField
    {
        private FieldInfo fieldInfo;
        public bool HasGetSetAttribute;
        public PropertyInfo PropertyInfo;

        public MessageReflectionField(FieldInfo fieldInfo)
        {
            this.fieldInfo = fieldInfo;
            this.HasGetSetAttribute = fieldInfo.GetCustomAttributes(typeof(MessageGetSet), false).Length > 0
                || fieldInfo.GetCustomAttributes(typeof(MessageGet), false).Length > 0;
            
            if (this.HasGetSetAttribute)
            {
                // GetProperty returns null when Message has no public property with this name, so
                // PropertyInfo can be null even when HasGetSetAttribute is true.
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
