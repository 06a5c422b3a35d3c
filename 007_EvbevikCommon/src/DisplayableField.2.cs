/*
 * Describes one displayable column over an object. Subclasses supply how a value is read from a
 * source object. This base holds the header text, width, alignment and formatting options, and
 * GetFormattedValue turns a raw value into display text. Identity rests on PropertyName alone, so
 * Equals and GetHashCode treat two fields with the same property name as the same column.
 * GetPersistableField reduces a field to its name, size and kind for saving.
 */
using System;
using Evbevik.Common.Utils;
using MessageProxyLib.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Evbevik.Common
{
    public abstract class DisplayableField
    {
        public string DisplayName { get; private set; }
        public int Size { get; set; }
        public string PropertyName { get; private set; }
        public HAlign Alignment { get; private set; }
        public int MinSize;

        protected DisplayableField(string propertyName, string displayName, Type fieldType)
        {
            DisplayName = displayName;
            // Size and MinSize both start at -1, and GetPersistableField stores whatever Size
            // holds at the time it is called.
            Size = -1;
            MinSize = -1;
            PropertyName = propertyName;
            this.fieldType = fieldType;
            // Numeric, DateTime, DateTime? and TimeSpan columns align right and every other type
            // aligns left; for example, typeof(TimeSpan) gives HAlign.Right.
            Alignment = fieldType.IsNumericType() || fieldType == typeof(DateTime) ||
                        fieldType == typeof(DateTime?) || fieldType == typeof(TimeSpan) ? HAlign.Right : HAlign.Left;
        }

        public IDisplayableFieldFormatter Formatter { get; set; }
        public string FormatString;
        
        public string Section;

        public bool DrawIcon;
        
        public bool IsHtml;

        public Func<object, int> GetIconIndex;

        public override string ToString()
        {
            return DisplayName;
        }

        public virtual string ColumnPickerName => DisplayName;

        protected Type fieldType;

        public override int GetHashCode()
        {
            return PropertyName.GetHashCode();
        }

        public virtual Type GetFieldType()
        {
            return fieldType;
        }

        /// <summary>
        /// Equality matches GetHashCode: both use only PropertyName, so fields that differ in
        /// display name, size or formatter still compare equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            var field = obj as DisplayableField;
            return field != null && PropertyName == field.PropertyName;
        }

        public abstract object GetValue(object displayableObject);

        public virtual PersistableField GetPersistableField()
        {
            return new PersistableField(PropertyName, Size, DisplayableFieldType);
        }

        public abstract DisplayableFieldType DisplayableFieldType { get; }
        public abstract bool IsSettable { get; }

        public virtual void PrepareForView(Evbevik.Plugin.IViewSettings viewSettings)
        {
        }

        public string NullRepresentation;

        public object DefaultValue;

        /// <summary>
        /// Precedence is Formatter, then FormatString, then compact JToken text, then ToString.
        /// With no formatter or format string, a null value yields null. FormatString is a number
        /// format (e.g. "0\\%") that formats the value itself; with it a null value yields empty.
        /// </summary>
        public string GetFormattedValue(object value)
        {
            if (Formatter != null)
            {
                // Format receives the output of the formatter's PrepareValue, not the raw value.
                var preparedValue = Formatter.PrepareValue(value);
                return Formatter.Format(preparedValue);
            }

            if (FormatString != null)
            {
                // A value that is not IFormattable ignores FormatString and falls back to
                // ToString. An int 5 with "0\\%" gives "5%".
                return value is IFormattable formattable ? formattable.ToString(FormatString, null) : value?.ToString() ?? "";
            }

            if (value is JToken jtoken)
            {
                return jtoken.ToString(Formatting.None);
            }

            return value?.ToString();
        }

        public DisplayableField ShallowClone()
        {
            // MemberwiseClone copies field references, so the clone shares the same Formatter,
            // GetIconIndex delegate and DefaultValue object as the original.
            return (DisplayableField)MemberwiseClone();
        }
    }
}
