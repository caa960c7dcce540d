using System;
using System.Collections.Generic;
using System.Reflection;
using AutoMapper;
using XDPeople.Entities;

namespace VelvaTo.XD.Extensions
{
    /// <summary>
    /// Mapping helpers that keep going when one element fails.
    /// </summary>
    public static class MapperSafeExtensions
    {
        /// <summary>
        /// Set by SmartApp at start-up. While it is null, failed elements are skipped without a log.
        /// </summary>
        public static NLog.Logger Logger { get; set; }

        /// <summary>
        /// Maps each element on its own. An element that throws is logged and left out, so the
        /// result may be shorter than the source. A null source gives an empty list.
        /// </summary>
        public static IEnumerable<TDestination> MapListSafe<TSource, TDestination>(this IMapper mapper, IEnumerable<TSource> list)
        {
            List<TDestination> result = new List<TDestination>();

            if (list == null)
            {
                return result;
            }

            foreach (TSource item in list)
            {
                try
                {
                    result.Add(mapper.Map<TSource, TDestination>(item));
                }
                catch (Exception ex)
                {
                    Logger?.Error(ex, $"MapListSafe {typeof(TSource).Name} -> {typeof(TDestination).Name} skipped an element. Message: {ex.Message}. InnerException: {(ex.InnerException != null ? ex.InnerException.Message : string.Empty)}.");
                }
            }

            return result;
        }

        /// <summary>
        /// Copies onto destination each simple property (text, number, date, Guid, enum, bool) whose
        /// value in source is set and differs. Values left at null or at their type's default in
        /// source are not copied, so a partly filled entity updates a loaded one without clearing
        /// the fields it does not carry. Nested objects and lists are not copied.
        /// </summary>
        public static void CopyIfDifferent(this Entity source, Entity destination)
        {
            if (source == null || destination == null)
            {
                return;
            }

            foreach (PropertyInfo property in typeof(Entity).GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!property.CanRead || !property.CanWrite || property.GetIndexParameters().Length > 0 || !IsSimpleType(property.PropertyType))
                {
                    continue;
                }

                object sourceValue = property.GetValue(source);
                if (sourceValue == null || IsDefaultValue(sourceValue))
                {
                    continue;
                }

                object destinationValue = property.GetValue(destination);
                if (!Equals(sourceValue, destinationValue))
                {
                    property.SetValue(destination, sourceValue);
                }
            }
        }

        private static bool IsSimpleType(Type type)
        {
            Type underlying = Nullable.GetUnderlyingType(type) ?? type;
            return underlying.IsPrimitive || underlying.IsEnum || underlying == typeof(string) || underlying == typeof(decimal)
                || underlying == typeof(DateTime) || underlying == typeof(Guid);
        }

        private static bool IsDefaultValue(object value)
        {
            Type type = value.GetType();
            return type.IsValueType && value.Equals(Activator.CreateInstance(type));
        }
    }
}
