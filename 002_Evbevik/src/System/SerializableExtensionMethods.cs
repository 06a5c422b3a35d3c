/*
 * Collects from the given assemblies every type that the predicate accepts. An assembly whose
 * types cannot be listed, or a predicate call that throws, is skipped silently rather than
 * stopping the search.
 */
using CommandLine.Utility;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;

namespace System
{
	public static class SerializableExtensionMethods
	{

		#region Reflection

		internal static IEnumerable<Type> GetTypes<T>(this T obj, Func<T, Type, bool> func, params Reflection.Assembly[] asmblys)
		{
			var ret = new List<Type>();

			foreach (var asmbly in asmblys)
			{
				try
				{
					foreach (var t in asmbly.GetTypes())
					{
						try
						{
							if (func(obj, t))
								ret.Add(t);
						}
						catch
						{
						}
					}
				}
				catch
				{
				}
			}

			return ret;
		}


		#endregion
	}
}
