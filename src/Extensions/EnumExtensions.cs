/*
 * Reads attribute text from the field behind an enum value. GetDescription returns the
 * DescriptionAttribute text and GetEnumMember the EnumMemberAttribute value, each returning null
 * when there is no named member or no such attribute.
 */
using System;
using System.Runtime.Serialization;

namespace Telrovik.DataMigrationLayer.Extensions
{
	public static class EnumExtensions
	{
		public static string GetDescription(this Enum value)
		{
			var type = value.GetType();
			// Null when no single member has this value, as for an undefined number.
			var name = Enum.GetName(type, value);
			if (name != null)
			{
				var field = type.GetField(name);
				if (field != null)
				{
					if (System.Attribute.GetCustomAttribute(field, typeof(System.ComponentModel.DescriptionAttribute)) is System.ComponentModel.DescriptionAttribute attr)
						return attr.Description;
				}
			}
			return null;
		}

		public static string GetEnumMember(this Enum value)
		{
			var type = value.GetType();
			var name = Enum.GetName(type, value);
			if (name != null)
			{
				var field = type.GetField(name);
				if (field != null)
				{
					if (Attribute.GetCustomAttribute(field, typeof(EnumMemberAttribute)) is EnumMemberAttribute attr)
						return attr.Value;
				}
			}
			return null;
		}
	}
}
