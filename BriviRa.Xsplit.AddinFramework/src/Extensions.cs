using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace BriviRa.Xsplit.AddinFramework
{
    public static class Extensions
    {
        /// <summary>
        /// A deep copy: every object reachable through the fields is copied, whether or not its
        /// type is serializable; shared and circular references stay shared in the copy.
        /// </summary>
        public static T Copy<T>(this T source)
        {
            return (T)DeepCopy(source, new Dictionary<object, object>(new ReferenceComparer()));
        }

        static readonly MethodInfo memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        static object DeepCopy(object source, Dictionary<object, object> copies)
        {
            if (source == null || source is string || source is Type || source is Delegate || source.GetType().IsPrimitive || source.GetType().IsEnum)
                return source;
            if (copies.TryGetValue(source, out var done))
                return done;
            var copy = memberwiseClone.Invoke(source, null);
            copies[source] = copy;
            if (copy is Array array)
            {
                for (int i = 0; i < array.Length; i++)
                    array.SetValue(DeepCopy(array.GetValue(i), copies), i);
                return copy;
            }
            for (var t = source.GetType(); t != null; t = t.BaseType)
                foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!field.FieldType.IsPrimitive)
                        field.SetValue(copy, DeepCopy(field.GetValue(source), copies));
            return copy;
        }

        class ReferenceComparer : IEqualityComparer<object>
        {
            bool IEqualityComparer<object>.Equals(object x, object y) => ReferenceEquals(x, y);
            public int GetHashCode(object obj) => RuntimeHelpers.GetHashCode(obj);
        }

        /// <summary>
        /// Converts text to the given type: "1"/"0" or true/false for bool, invariant numbers,
        /// enum names, and nullable types (empty text gives null).
        /// </summary>
        public static object GetValueAsObject(this string value, Type type)
        {
            var underlying = Nullable.GetUnderlyingType(type);
            if (underlying != null && string.IsNullOrEmpty(value))
                return null;
            type = underlying ?? type;
            if (type == typeof(bool))
                return value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
            if (type.IsEnum)
                return Enum.Parse(type, value, true);
            return TypeDescriptor.GetConverter(type).ConvertFromString(null, CultureInfo.InvariantCulture, value);
        }

        /// <summary>
        /// Joins the pairs as key, kvSeparator, value, separated by pairSeparator.
        /// </summary>
        public static string ToString(this IDictionary<string, string> dictionary, string pairSeparator, string kvSeparator)
        {
            return string.Join(pairSeparator, dictionary.Select(e => e.Key + kvSeparator + e.Value));
        }
    }
}
