using System;
using System.Linq;
using System.Reflection;

namespace Evbevik.Common.Utils
{
    public static class ReflectionUtil
    {
        /// <summary>
        /// Every concrete type of the loaded assemblies that derives from one of the base types,
        /// leaving out the excluded ones.
        /// </summary>
        public static Type[] GetDerivedTypes(Type[] baseTypes, Type[] excluded = null)
        {
            return AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(GetLoadableTypes)
                .Where(t => t.IsClass && !t.IsAbstract && !t.ContainsGenericParameters
                            && baseTypes.Any(b => b != t && b.IsAssignableFrom(t))
                            && (excluded == null || !excluded.Contains(t)))
                .ToArray();
        }

        private static Type[] GetLoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null).ToArray();
            }
        }

        /// <summary>
        /// Reads a field, private ones included, of the object's type or of its base types.
        /// </summary>
        public static object GetField(object obj, string fieldName)
        {
            for (var type = obj.GetType(); type != null; type = type.BaseType)
            {
                var field = type.GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null)
                    return field.GetValue(obj);
            }
            return null;
        }

        /// <summary>
        /// Copies the public fields of the source to the writable public properties of the target
        /// with the same names.
        /// </summary>
        public static void CopyObjWithFieldsToObjWithProps(object source, object target)
        {
            foreach (var field in source.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                var property = target.GetType().GetProperty(field.Name, BindingFlags.Instance | BindingFlags.Public);
                if (property != null && property.CanWrite && property.GetSetMethod() != null)
                    property.SetValue(target, field.GetValue(source));
            }
        }

        /// <summary>
        /// Copies the readable public properties of the source to the public fields of the target
        /// with the same names.
        /// </summary>
        public static void CopyObjWithPropsToObjWithFields(object source, object target)
        {
            foreach (var property in source.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                var field = target.GetType().GetField(property.Name, BindingFlags.Instance | BindingFlags.Public);
                if (field != null && property.CanRead && property.GetIndexParameters().Length == 0)
                    field.SetValue(target, property.GetValue(source));
            }
        }
    }
}
