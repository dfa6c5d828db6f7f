/*
 * Describes a paged query over one entity type, with optional projected fields, filter and sort
 * strings, entity metadata, and flags for returning data or a count.
 */
using System.Collections.Generic;
using Dalsalix.Zalvalor.Bus.Contracts.Query;
using MetaDataModels;

namespace Dalsalix.Zalvalor.Norvatec.Queries
{
    public class GenericQuery : ZalvalorQuery<object>
    {
        public GenericQuery()
        {
            // Defaults to the first page of ten, returning data without a count.
            ReturnData = true;
            base.PageNumber = 1;
            base.PageSize = 10;
        }

        public List<string> ProjectedFields { get; set; }
        public string Filter { get; set; }
        public string Sort { get; set; }
        public bool ReturnCount { get; set; }
        public bool ReturnData { get; set; }
        public string TypeName { get; set; }
        public string TypeFullName { get; set; }
        public EntityMeta EntityMeta { get; set; }
    }
}
