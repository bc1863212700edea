/*
 * Reads legacy values into typed results: one method maps a string to an enum member by its
 * Description text or its name, and the other casts an object to T, turning DBNull, null and empty
 * strings into defaults.
 */
using System;
using System.ComponentModel;
using System.Reflection;

namespace Telrovik.DataMigrationLayer
{
  public static class ConvertExtensions
  {

    public static T GetEnumOrDefaultByDescription<T>(this object value) where T : struct
    {
      Type type = typeof(T);
      T defaultValue = default(T);
      if (!type.IsEnum)
      {
        return defaultValue;
      }

      if (string.IsNullOrEmpty(value?.ToString()))
      {
        return defaultValue;
      }

      foreach (FieldInfo field in type.GetFields())
      {
        // A field with a Description matches only by that text, so for a member Red marked with
        // Description "rot", the input "rot" returns Red but "Red" returns default(T).
        if (Attribute.GetCustomAttribute(field,
              typeof(DescriptionAttribute)) is DescriptionAttribute attribute)
        {
          if (attribute.Description == value as string)
          {
            return (T) field.GetValue(null);
          }
        }
        else
        {
          if (field.Name == value as string)
          {
            return (T) field.GetValue(null);
          }
        }
      }

      return defaultValue;
    }
    public static T To<T>(this object obj, object defaultValue = null)
    {
      // DBNull and null both give the caller's default, or default(T) when there is none, while an
      // empty string gives default(T) and ignores that default.
      if (obj is DBNull || obj == null)
      {
        return (T)(defaultValue ?? default(T));
      }
      else if (obj is string strObj && string.IsNullOrEmpty(strObj))
      {
        return default(T);
      }
      // This is an unboxing cast, so the boxed type must match T exactly; a boxed int read as long
      // throws InvalidCastException.
      return (T)obj;
    }
  }
}
