/*
 * Class attribute that carries a fixed list of extra types, given as one to six constructor
 * arguments and read back through Types. AllowMultiple lets a class list more types across several
 * attributes, and Inherited makes derived classes report the attribute too.
 */
using System.Collections.Generic;

namespace System.Xml.Serialization {
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public class SerializableExtraTypeAttribute : Attribute {
        private IEnumerable<Type> _Types;

        public SerializableExtraTypeAttribute (Type t) {
            // Each constructor stores its arguments in a new array, in the order given.
            _Types = new Type[] { t };
        }

        public SerializableExtraTypeAttribute (Type t1, Type t2) {
            _Types = new Type[] { t1, t2 };
        }

        public SerializableExtraTypeAttribute (Type t1, Type t2, Type t3) {
            _Types = new Type[] { t1, t2, t3 };
        }

        public SerializableExtraTypeAttribute (Type t1, Type t2, Type t3, Type t4) {
            _Types = new Type[] { t1, t2, t3, t4 };
        }

        public SerializableExtraTypeAttribute (Type t1, Type t2, Type t3, Type t4, Type t5) {
            _Types = new Type[] { t1, t2, t3, t4, t5 };
        }

        public SerializableExtraTypeAttribute (Type t1, Type t2, Type t3, Type t4, Type t5, Type t6) {
            _Types = new Type[] { t1, t2, t3, t4, t5, t6 };
        }

        public IEnumerable<Type> Types {
            get {
                return _Types;
            }
        }
    }
}
