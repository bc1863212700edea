/*
 * Parses strings into domain values: ToEnum matches a string against EnumMember values, and
 * GetBasis splits a label such as "Ist 19" into (Ist, 19).
 */
using Telrovik.DataModels.Controlling;
using System;

namespace Telrovik.DataMigrationLayer.Extensions
{
	public static class StringExtensions
	{
		public static T ToEnum<T>(this string item) where T : struct, IConvertible
		{
			if (typeof(T).IsEnum)
			{
				foreach (T enumMember in Enum.GetValues(typeof(T)))
				{
					var member = enumMember as Enum;
					if (item == member?.GetEnumMember())
						return enumMember;
				}
			}
			// Default when T is not an enum or nothing matched; members without the attribute
			// match only a null item.
			return default(T);
		}

		public static (BasisType type, short year) GetBasis(this string input)
		{
			var parts = input.Split(' ');
			BasisType type;
			switch (parts[0].ToLower())
			{
				case "fc":
					type = BasisType.Forecast;
					break;
				case "ist":
					type = BasisType.Ist;
					break;
				case "plan":
				case "mfplan":
					type = BasisType.Plan;
					break;
				default:
					throw new ArgumentOutOfRangeException(nameof(input), "Der Basistyp '" + parts[0].ToLower() + "' ist unbekannt.");
			}
			// parts[1] must exist and fit a short, or indexing or short.Parse throws.
			return (type, short.Parse(parts[1]));
		}
	}
}
