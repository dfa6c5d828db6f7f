/*
 * The generic query, but its filter and sort default to empty JSON objects.
 */
using Dalsalix.Zalvalor.Bus.Contracts.Query;

namespace Dalsalix.Zalvalor.Norvatec.Queries
{
    public class GenericMongoQuery : GenericQuery
    {
        public GenericMongoQuery():base()
        {
            Filter = "{}";
            Sort = "{}";
        }
    }
}
