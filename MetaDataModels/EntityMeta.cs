/*
 * Settable data holder for an entity's names, its AttributeMeta list and a not-supported flag.
 */
using System.Collections.Generic;

namespace MetaDataModels
{
    public class EntityMeta
    {
        public string EntityName { get; set; }
        public string FullName { get; set; }
        public IEnumerable<AttributeMeta> AttributeMetas { get; set; }
        public bool IsNotSupported { get; set; }

    }
}
