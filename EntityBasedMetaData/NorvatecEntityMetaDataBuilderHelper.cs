/*
 * Holds a process-wide static cache of EntityMeta objects keyed by simple type name. Two types
 * with the same Name share one entry, and entries stay until ClearEntityMetaList runs.
 */
using System.Collections.Generic;
using MetaDataModels;

namespace EntityBasedMetaData
{
    public static class NorvatecEntityMetaDataBuilderHelper
    {
        private static Dictionary<string, EntityMeta> EntityMetaList { get; set; } = new Dictionary<string, EntityMeta>();

        public static EntityMeta GetEntityMetaListValue(string key)
        {            
            // The indexer throws KeyNotFoundException for a missing key, so callers check
            // HasEntityMetaListKey first.
            return EntityMetaList[key];
        }

        public static void SetEntityMetaListValue(string key, EntityMeta value)
        {           
            EntityMetaList[key] = value;
        }

        public static bool HasEntityMetaListKey(string key)
        {
            return EntityMetaList.ContainsKey(key);
        }

        public static void ClearEntityMetaList()
        {
            EntityMetaList.Clear();
        }
    }
}
