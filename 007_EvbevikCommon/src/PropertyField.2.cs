/*
 * Column backed by an entry in an object's property dictionary, keyed by PropertyName. Values pass
 * through CustomValueHelper.ConvertCollectionsToString on both read and write.
 */
using System;
using Evbevik.Common.Utils;
using Evbevik.Plugin;

namespace Evbevik.Common
{
    public class PropertyField : DisplayableField, ISettableField
    {
        public PropertyField(string propertyName, string displayName, Type fieldType) :
            base(propertyName, displayName, fieldType)
        {
        }

        public override object GetValue(object source)
        {
            if (source is IDisplayableProperties displayable)
            {
                // A supported object that lacks the key gives null, while an object that does not
                // expose properties gives an empty string.
                if (displayable.GetProperties().ContainsKey(PropertyName))
                    return CustomValueHelper.ConvertCollectionsToString(displayable.GetProperties()[PropertyName]);
                return null;
            }

            return "";
        }

        public void SetValue(object source, object value)
        {
            // Writes add or replace the entry; any other kind of object is ignored.
            if (source is IDisplayableProperties displayable)
                displayable.GetProperties()[PropertyName] = CustomValueHelper.ConvertCollectionsToString(value);
        }

        public override DisplayableFieldType DisplayableFieldType => DisplayableFieldType.Predefined;
        public override bool IsSettable => true;
    }
}
