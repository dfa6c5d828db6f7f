/*
 * Decides whether a type is scalar by an exact, case-sensitive match of its simple CLR name
 * against a fixed list. Int32 matches, but the keyword int does not.
 */
using System;
using System.Linq;

namespace EntityBasedMetaData
{
    public static class ScalerTypes
    {
        private static readonly string[] Types = new[]
        {
            "String", "Int32", "Int64", "Single", "Double", "Decimal",
            "Boolean", "Guid", "DateTime", "DateTimeOffset", "TimeSpan"
        };

        public static bool IsScaler(string typeName)
        {
            return Types.Any(p => p == typeName);
        }

        public static bool IsScaler(Type type)
        {
            return IsScaler(type.Name);
        }
    }
}
