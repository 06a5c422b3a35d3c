/*
 * Attribute that attaches a list of extra types to a class, taking one to six types per use. It
 * may be applied several times, so a class can list more than six types. Because it is inherited,
 * derived classes also report it when attributes are read with inheritance. Types returns the
 * array built by the chosen constructor, in argument order.
 */
using System;
using System.Collections.Generic;

namespace System.Xml.Serialization
{
    [AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = true)]
    public class SerializableExtraTypeAttribute : Attribute
    {
        private IEnumerable<Type> _Types;

        public SerializableExtraTypeAttribute(Type t)
        {
            _Types = new Type[] { t };
        }

        public SerializableExtraTypeAttribute(Type t1, Type t2)
        {
            _Types = new Type[] { t1, t2 };
        }

        public SerializableExtraTypeAttribute(Type t1, Type t2, Type t3)
        {
            _Types = new Type[] { t1, t2, t3 };
        }

        public SerializableExtraTypeAttribute(Type t1, Type t2, Type t3, Type t4)
        {
            _Types = new Type[] { t1, t2, t3, t4 };
        }

        public SerializableExtraTypeAttribute(Type t1, Type t2, Type t3, Type t4, Type t5)
        {
            _Types = new Type[] { t1, t2, t3, t4, t5 };
        }

        public SerializableExtraTypeAttribute(Type t1, Type t2, Type t3, Type t4, Type t5, Type t6)
        {
            _Types = new Type[] { t1, t2, t3, t4, t5, t6 };
        }

        public IEnumerable<Type> Types
        {
            get { return _Types; }
        }
    }
}
