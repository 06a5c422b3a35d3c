using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;

namespace Net.AMightyOak
{
	public static class SerializableExtraTypes
	{
		/// <summary>
		/// The types that an XmlSerializer of the root type must know: those named by
		/// SerializableExtraType on the root type, on the types of its public members, and on the
		/// types found so, each with its concrete derived types.
		/// </summary>
		public static IEnumerable<Type> GetTypes(Type rootType)
		{
			var result = new List<Type>();
			var visited = new HashSet<Type>();
			var pending = new Queue<Type>();
			pending.Enqueue(rootType);

			while (pending.Count > 0)
			{
				var type = pending.Dequeue();
				if (type == null || !visited.Add(type))
					continue;

				foreach (SerializableExtraTypeAttribute attribute in type.GetCustomAttributes(typeof(SerializableExtraTypeAttribute), true))
				{
					foreach (var extraType in attribute.Types)
					{
						foreach (var derived in new[] { extraType }.Concat(DerivedTypes(extraType)))
						{
							if (!derived.IsAbstract && !result.Contains(derived) && derived != rootType)
								result.Add(derived);
							pending.Enqueue(derived);
						}
					}
				}

				foreach (var member in type.GetFields(BindingFlags.Public | BindingFlags.Instance).Select(f => f.FieldType)
					.Concat(type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Select(p => p.PropertyType)))
				{
					pending.Enqueue(member.IsArray ? member.GetElementType() : member);
					if (member.IsGenericType)
						foreach (var argument in member.GetGenericArguments())
							pending.Enqueue(argument);
				}
			}
			return result;
		}

		private static IEnumerable<Type> DerivedTypes(Type baseType)
		{
			return baseType.GetTypes((b, t) => t.IsClass && !t.IsAbstract && !t.ContainsGenericParameters && t != b && b.IsAssignableFrom(t),
				AppDomain.CurrentDomain.GetAssemblies());
		}
	}
}
