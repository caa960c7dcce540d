using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using VelvaTo.Core.Models;
using VelvaTo.Core.Utilities;

namespace VelvaTo.Core.Extensions
{
    public static class EnumerableExtensions
    {
        #region GetList

        /// <summary>
        /// OK with a List of the items that meet every filter (all items when there are no filters).
        /// A filter compares the item's public property named by Property with Value, using Operator
        /// ("==", "!=", "&gt;", "&lt;", "&gt;=", "&lt;="). Value is first converted to the property's type
        /// (DateTime, numbers, string, bool, enums, Guid and their nullable forms); strings compare
        /// ignoring case. An unknown property or operator, or a Value that cannot be converted, throws.
        /// </summary>
        public static SmartResponse GetList<T>(this IEnumerable<T> source, List<EntityFilterCondition> filters)
        {
            IEnumerable<T> result = source ?? Enumerable.Empty<T>();

            if (filters != null)
            {
                foreach (EntityFilterCondition filter in filters)
                {
                    result = result.Where(BuildPredicate<T>(filter));
                }
            }

            return new SmartResponse { Status = HttpStatusCode.OK, Data = result.ToList() };
        }

        /// <summary>
        /// The test of one filter. The property and the converted value are looked up once, here.
        /// </summary>
        private static Func<T, bool> BuildPredicate<T>(EntityFilterCondition filter)
        {
            PropertyInfo property = typeof(T).GetProperty(filter.Property, BindingFlags.Public | BindingFlags.Instance)
                ?? typeof(T).GetProperty(filter.Property, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);

            if (property == null)
                throw new ArgumentException($"{typeof(T).Name} has no property {filter.Property}.");

            object value = ConvertValue(filter.Value, property.PropertyType);
            string op = filter.Operator?.Trim();

            switch (op)
            {
                case "==":
                    return item => item != null && Compare(property.GetValue(item), value) == 0;
                case "!=":
                    return item => item != null && Compare(property.GetValue(item), value) != 0;
                case ">":
                    return item => item != null && IsOrdered(property.GetValue(item), value, c => c > 0);
                case "<":
                    return item => item != null && IsOrdered(property.GetValue(item), value, c => c < 0);
                case ">=":
                    return item => item != null && IsOrdered(property.GetValue(item), value, c => c >= 0);
                case "<=":
                    return item => item != null && IsOrdered(property.GetValue(item), value, c => c <= 0);
                default:
                    throw new ArgumentException($"Unknown filter operator {filter.Operator}.");
            }
        }

        /// <summary>
        /// Value converted to the property type, or null.
        /// </summary>
        private static object ConvertValue(object value, Type propertyType)
        {
            Type type = Nullable.GetUnderlyingType(propertyType) ?? propertyType;

            if (value == null || type.IsInstanceOfType(value))
                return value;

            if (type.IsEnum)
            {
                return value is string name
                    ? Enum.Parse(type, name, true)
                    : Enum.ToObject(type, value);
            }

            if (type == typeof(string))
                return Convert.ToString(value, CultureInfo.InvariantCulture);

            if (type == typeof(Guid))
                return Guid.Parse(value.ToString());

            if (type == typeof(DateTime) && value is string date)
                return DateTime.Parse(date, CultureInfo.InvariantCulture);

            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Compares two values of the same type: 0 when equal (two nulls are equal), and for the rest
        /// the sign of the order. Strings ignore case.
        /// </summary>
        private static int Compare(object left, object right)
        {
            if (left == null || right == null)
                return left == null && right == null ? 0 : (left == null ? -1 : 1);

            if (left is string leftText)
                return string.Compare(leftText, (string)right, StringComparison.OrdinalIgnoreCase);

            if (left is IComparable comparable)
                return comparable.CompareTo(right);

            return left.Equals(right) ? 0 : 1;
        }

        /// <summary>
        /// The order test; a null on either side never passes.
        /// </summary>
        private static bool IsOrdered(object left, object right, Func<int, bool> test)
        {
            if (left == null || right == null)
                return false;

            return test(Compare(left, right));
        }

        #endregion

        #region OrderByNatural

        /// <summary>
        /// Orders by the key as a person would read it: runs of digits compare by their number, so "S2"
        /// comes before "S10"; the other text compares ignoring case. Null keys come first.
        /// </summary>
        public static IOrderedEnumerable<T> OrderByNatural<T>(this IEnumerable<T> source, Func<T, string> keySelector)
        {
            return source.OrderBy(keySelector, NaturalStringComparer.Instance);
        }

        private class NaturalStringComparer : IComparer<string>
        {
            public static readonly NaturalStringComparer Instance = new NaturalStringComparer();

            public int Compare(string x, string y)
            {
                if (x == null || y == null)
                    return x == null ? (y == null ? 0 : -1) : 1;

                int i = 0, j = 0;
                while (i < x.Length && j < y.Length)
                {
                    int result;
                    if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
                    {
                        string xNumber = ReadRun(x, ref i, true).TrimStart('0');
                        string yNumber = ReadRun(y, ref j, true).TrimStart('0');
                        result = xNumber.Length != yNumber.Length
                            ? xNumber.Length.CompareTo(yNumber.Length)
                            : string.CompareOrdinal(xNumber, yNumber);
                    }
                    else
                    {
                        result = string.Compare(ReadRun(x, ref i, false), ReadRun(y, ref j, false), StringComparison.CurrentCultureIgnoreCase);
                    }

                    if (result != 0)
                        return result;
                }

                return (x.Length - i).CompareTo(y.Length - j);
            }

            /// <summary>
            /// The run of digits (or of other characters) starting at index; index moves past it.
            /// </summary>
            private static string ReadRun(string text, ref int index, bool digits)
            {
                int start = index;
                while (index < text.Length && char.IsDigit(text[index]) == digits)
                    index++;

                return text.Substring(start, index - start);
            }
        }

        #endregion
    }
}
