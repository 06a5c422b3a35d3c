/*
 * Column whose value is read, and optionally written, through delegates over source objects of
 * type T. Objects of any other type read as null and ignore writes.
 */
using System;

namespace Evbevik.Common
{
    public class LambdaField<T> : DisplayableField, ISettableField where T : class
    {
        private readonly Func<T, object> fieldGetter;
        private readonly Action<T, object> fieldSetter;

        public LambdaField(string propertyName, string displayName, Type fieldType,
            Func<T, object> fieldGetter, Action<T, object> fieldSetter = null)
            : base(propertyName, displayName, fieldType)
        {
            this.fieldGetter = fieldGetter;
            this.fieldSetter = fieldSetter;
        }

        /// <summary>
        /// Uses displayName as the property name too, so equality with other fields is decided by
        /// the display text.
        /// </summary>
        public LambdaField(string displayName, Type fieldType,
            Func<T, object> fieldGetter, Action<T, object> fieldSetter = null)
            : this(displayName, displayName, fieldType, fieldGetter, fieldSetter)
        {
        }

        public LambdaField(string displayName, Type fieldType, IDisplayableFieldFormatter formatter,
            Func<T, object> fieldGetter, Action<T, object> fieldSetter = null)
            : this(displayName, displayName, fieldType, fieldGetter, fieldSetter)
        {
            Formatter = formatter;
        }

        public override object GetValue(object displayableObject)
        {
            try
            {
                // Any exception thrown by the getter is swallowed, and the result is then null as
                // well.
                if (displayableObject is T obj)
                    return fieldGetter(obj);
            }
            catch
            {
                // ignore
            }

            return null;
        }

        public void SetValue(object displayableObject, object value)
        {
            // With no setter, or with an object that is not a T, this does nothing; exceptions
            // thrown by the setter itself are not caught.
            if (displayableObject is T obj && fieldSetter != null)
                fieldSetter(obj, value);
        }

        public override DisplayableFieldType DisplayableFieldType => DisplayableFieldType.Predefined;
        /// <summary>
        /// True only when a setter delegate was supplied.
        /// </summary>
        public override bool IsSettable => fieldSetter != null;
    }
}
