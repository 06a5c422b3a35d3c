/*
 * Defines a field whose value is read and written through delegates on objects of type T. One
 * constructor takes only a display name and reuses it as the property name, and another also sets
 * a formatter. Without a setter delegate the field reports itself as not settable and SetValue
 * does nothing.
 */
using System;

namespace Evbevik.Common
{
    public class LambdaField<T> : DisplayableField, ISettableField where T : class
    {
        private readonly Func<T, object> fieldGetter;
        private readonly Action<T, object> fieldSetter;

        public LambdaField(string propertyName, string displayName, Type fieldType, Func<T, object> fieldGetter, Action<T, object> fieldSetter = null)
            : base(propertyName, displayName, fieldType)
        {
            this.fieldGetter = fieldGetter;
            this.fieldSetter = fieldSetter;
        }

        public LambdaField(string displayName, Type fieldType, Func<T, object> fieldGetter, Action<T, object> fieldSetter = null)
            : this(displayName, displayName, fieldType, fieldGetter, fieldSetter)
        {
        }
        
        public LambdaField(string displayName, Type fieldType, IDisplayableFieldFormatter formatter, Func<T, object> fieldGetter, Action<T, object> fieldSetter = null)
            : this(displayName, displayName, fieldType, fieldGetter, fieldSetter)
        {
            Formatter = formatter;
        }

        /// <summary>
        /// Returns null when the object is not a T, and also when the getter throws, since every
        /// exception is caught here.
        /// </summary>
        public override object GetValue(object displayableObject)
        {
            try
            {
                if (displayableObject is T)
                    return fieldGetter((T) displayableObject);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Quietly ignores objects that are not a T and fields built without a setter.
        /// </summary>
        public void SetValue(object displayableObject, object value)
        {
            var obj = displayableObject as T;
            if (obj != null && fieldSetter != null)
                fieldSetter(obj, value);
        }

        public override DisplayableFieldType DisplayableFieldType => DisplayableFieldType.Predefined;
        public override bool IsSettable => fieldSetter != null;
    }
}
