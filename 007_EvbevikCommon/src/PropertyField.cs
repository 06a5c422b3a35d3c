/*
 * Reads and writes a field as a string entry, keyed by PropertyName, in the property dictionary of
 * any IDisplayableProperties object. The field always reports itself as settable.
 */
using System;
using Evbevik.Common.Utils;

namespace Evbevik.Common
{
    public class PropertyField : DisplayableField, ISettableField
    {
        public PropertyField(string propertyName, string displayName, Type fieldType)
            : base(propertyName, displayName, fieldType)
        {
        }

        /// <summary>
        /// For a properties object, returns the stored value converted with GetStringValue, or null
        /// when the key is absent. For any other object it returns an empty string.
        /// </summary>
        public override object GetValue(object source)
        {
            var msg = source as IDisplayableProperties;
            if (msg != null)
            {
                return msg.GetProperties().ContainsKey(PropertyName) ?
                    msg.GetProperties()[PropertyName].GetStringValue() :
                    (string)null;
            }
            return "";
        }

        /// <summary>
        /// Stores the value already converted to a string, adding the key if it is missing; objects
        /// without properties are ignored.
        /// </summary>
        public void SetValue(object source, object value)
        {
            var msg = source as IDisplayableProperties;
            if (msg != null)
            {
                var stringValue = value.GetStringValue();
                msg.GetProperties()[PropertyName] = stringValue;
            }
        }

        public override DisplayableFieldType DisplayableFieldType => DisplayableFieldType.Predefined;
        public override bool IsSettable => true;
    }
}
