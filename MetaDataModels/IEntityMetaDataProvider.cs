/*
 * Lists entity metadata; the example host calls Get(true) and picks one entry by FullName.
 */
using System.Collections.Generic;
using MetaDataModels;

namespace MetaDataContracts
{
    public interface IEntityMetaDataProvider
    {
        IEnumerable<EntityMeta> Get(bool recursive = false);
    }
}
