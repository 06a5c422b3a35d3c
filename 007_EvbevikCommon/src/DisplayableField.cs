/*
 * Describes one displayable column over arbitrary objects. Subclasses supply GetValue, the kind of
 * field and whether it can be written. The base class holds the display settings, chooses
 * alignment from the value type and turns values into text. A field's identity is its PropertyName
 * alone, and GetPersistableField stores that name together with Size and the field kind.
 */
using System;
using Evbevik.Plugin;
using Evbevik.Common.Utils;
using MessageProxyLib.Utils;

namespace Evbevik.Common
{
    public abstract class DisplayableField
    {
        public string DisplayName { get; private set; }
        public int Size { get; set; }
        public int MinSize;
        public string PropertyName { get; private set; }
        public HAlign Alignment { get; private set; }
        public string FormatString;
        public string Section;
        public bool DrawIcon;
        public Func<object, int> GetIconIndex;
        public bool IsHtml;
        public abstract object GetValue(object displayableObject);
        public IDisplayableFieldFormatter Formatter { get; set; }
        protected Type fieldType;
        public string NullRepresentation;
        public object DefaultValue;

        protected DisplayableField(string propertyName, string displayName, Type fieldType)
        {
            DisplayName = displayName;
            // Size and MinSize start at -1 until a caller assigns them.
            Size = -1;
            MinSize = -1;
            PropertyName = propertyName;
            this.fieldType = fieldType;
            // Numbers, DateTime, nullable DateTime and TimeSpan are right-aligned, and every other
            // type, strings included, is left-aligned; the private setter keeps this choice fixed
            // after construction.
            Alignment = fieldType.IsNumericType() || fieldType == typeof (DateTime) || fieldType == typeof(DateTime?) || fieldType == typeof(TimeSpan) ? HAlign.Right : HAlign.Left;
        }

        public override string ToString()
        {
            return DisplayName;
        }

        public virtual string ColumnPickerName { get { return DisplayName;  } }

        /// <summary>
        /// Hashing and Equals both use only PropertyName, so two instances with the same property
        /// but different display names count as the same field in sets and dictionaries.
        /// </summary>
        public override int GetHashCode()
        {
            return PropertyName.GetHashCode();
        }

        public virtual Type GetFieldType()
        {
            return fieldType;
        }

        public override bool Equals(object obj)
        {
            var other = obj as DisplayableField;
            return other != null && PropertyName == other.PropertyName;
        }

        public virtual PersistableField GetPersistableField()
        {
            return new PersistableField(PropertyName, Size, DisplayableFieldType);
        }

        public abstract DisplayableFieldType DisplayableFieldType { get; }
        public abstract bool IsSettable { get; }
        public virtual void PrepareForView(IViewSettings viewSettings) { }
        /// <summary>
        /// Picks one rendering in order. A Formatter runs PrepareValue and then Format. Otherwise
        /// FormatString goes through string.Format, so "{0:N2}" with 3.5 gives "3.50" in an English
        /// culture. Otherwise a JToken becomes compact JSON. Otherwise ToString is used, which
        /// leaves null as null.
        /// </summary>
        public string GetFormattedValue(object value)
        {
            if (Formatter != null)
            {
                object preparedValue = Formatter.PrepareValue(value);
                return Formatter.Format(preparedValue);
            }
            if (FormatString != null)
                return string.Format(FormatString, value);
            var token = value as Newtonsoft.Json.Linq.JToken;
            if (token != null)
                return token.ToString(Newtonsoft.Json.Formatting.None);

            return value?.ToString();
        }
    }
}
