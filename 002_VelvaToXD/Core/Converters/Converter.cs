using System;
using System.Collections.Generic;
using System.Linq;
using VelvaTo.Core.Models;

namespace VelvaTo.Core.Converters
{
    public static class Converter
    {
        /// <summary>
        /// The members of the enum TEnum as a list of value and name, in the order of their values.
        /// </summary>
        public static List<EnumValue> ConvertEnumToListItemType<TEnum>() where TEnum : struct, Enum
        {
            return Enum.GetValues(typeof(TEnum))
                       .Cast<TEnum>()
                       .Select(e => new EnumValue { Value = Convert.ToInt32(e), Name = e.ToString() })
                       .ToList();
        }
    }
}
