using System;
using System.Collections.Generic;
using System.Linq;

namespace Telrovik.Utils
{
	public static class AssemblyUtils
	{
		/// <summary>
		/// Every type of the base type's assembly that derives from it, directly or not, abstract
		/// and generic intermediate types included; the base type itself only with includeSelf.
		/// </summary>
		public static IEnumerable<Type> GetTypesDerived(Type baseType, bool includeSelf)
		{
			return baseType.Assembly.GetTypes()
				.Where(t => baseType.IsAssignableFrom(t) && (includeSelf || t != baseType));
		}

		public static bool Implements<T>(Type type)
		{
			return type != null && typeof(T).IsAssignableFrom(type);
		}
	}
}
