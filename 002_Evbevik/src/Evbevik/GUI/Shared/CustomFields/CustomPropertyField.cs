/*
 * Supplies a display column whose value comes from an object's custom property dictionary instead
 * of from a real member. GetValue converts that value to the field's type. GetPersistableField
 * saves the property name and type name, and CreateFromPersistableField rebuilds the field from
 * them.
 */
using System;
using Evbevik.Common;
using Evbevik.Common.Utils;

namespace Evbevik.GUI.Shared.CustomFields
{
    public class CustomPropertyField : DisplayableField
    {
        public CustomPropertyField(string propertyName, string displayName, Type fieldType)
            : base(propertyName, displayName, fieldType)
        { }

        /// <summary>
        /// Returns null when the source is not IDisplayableProperties, when no key matches, or when
        /// lookup or conversion throws (for example "abc" to int), because the empty catch swallows
        /// the exception.
        /// </summary>
        public override object GetValue(object source)
        {
            if (source is IDisplayableProperties p)
            {
                try
                {
                    string[] lines = CustomValueHelper.GetSeparateLines(PropertyName);

                    // Keys are tried in the order GetSeparateLines returns them, and the first key
                    // present in the dictionary wins.
                    foreach (string line in lines)
                    {
                        if (p.GetProperties().ContainsKey(line))
                        {
                            object result = CustomValueHelper.ConvertCollectionsToString(p.GetProperties()[line]);
                            // Convertible values are changed to fieldType, so "42" with an int
                            // field becomes 42. Other values fall back to their ToString text.
                            if (result is IConvertible)
                            {
                                result = Convert.ChangeType(result, fieldType);
                            }
                            else
                            {
                                result = result.ToString();
                            }

                            return result;
                        }
                    }
                }
                catch
                { }
            }

            return null;
        }

        public override string ToString()
        {
            return "Custom property: " + PropertyName;
        }

        public override DisplayableFieldType DisplayableFieldType
        {
            get
            {
                return DisplayableFieldType.CustomProperty;
            }
        }

        public override PersistableField GetPersistableField()
        {
            return new PersistableField(DisplayName, Size, this.DisplayableFieldType)
            {
                ["PropertyName"] = PropertyName,
                ["Type"] = fieldType.FullName
            };
        }

        public static CustomPropertyField CreateFromPersistableField(PersistableField savedField)
        {
            string typeInName = savedField["Type"];
            // A saved field without a "Type" entry defaults to string.
            Type fieldType = typeInName != null ? Type.GetType(typeInName) : typeof(string);
            // When no "PropertyName" was saved, the display name is used as the lookup key.
            return new CustomPropertyField(savedField["PropertyName"] ?? savedField.Name, savedField.Name, fieldType);
        }

        public override string ColumnPickerName
        {
            get { return this.DisplayName + " (Property)"; }
        }

        public override bool IsSettable
        {
            get
            {
                // Values are only read from the dictionary and never written back.
                return false;
            }
        }
    }
}
