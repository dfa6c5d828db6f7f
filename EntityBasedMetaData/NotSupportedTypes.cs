/*
 * Treats a type as unsupported if it is an enum or if its full name contains any listed fragment,
 * such as System.Collections.Generic.Dictionary`2 or System.Object.
 */
using System;
using System.Linq;

namespace EntityBasedMetaData
{
    public class NotSupportedTypes
    {
        private static readonly string[] types = new[]
        {
            "Dictionary", "KeyValuePair", "TimeZone", "Object", "dynamic", "Dynamic"
        };
        
        public static bool IsNotSupported(Type type)
        {
            if (type.IsEnum)
                return true;

            return types.Any(p => type.FullName.Contains(p));
        }
    }
}
