/*
 * Extension reporting whether a type is one of eleven built-in numeric types: eight integer types,
 * float, double or decimal.
 */
using System;

namespace Evbevik.Common.Utils
{
    public static class TypeUtil
    {
        public static bool IsNumericType(this Type type)
        {
            // Enums must be rejected first, because GetTypeCode returns their underlying code,
            // e.g. Int32 for a plain enum.
            if (type.IsEnum)
                return false;

            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Byte:
                case TypeCode.SByte:
                case TypeCode.UInt16:
                case TypeCode.UInt32:
                case TypeCode.UInt64:
                case TypeCode.Int16:
                case TypeCode.Int32:
                case TypeCode.Int64:
                case TypeCode.Decimal:
                case TypeCode.Double:
                case TypeCode.Single:
                    return true;
                // Char, Boolean, nullable numerics (TypeCode.Object) and every other type land
                // here.
                default:
                    return false;
            }
        }
    }
}
