/*
 * Holds an aggregation request: entity, grouping, filter and sort strings, and flags choosing
 * whether data or a count returns.
 */
using Dalsalix.Zalvalor.Bus.Contracts.Query;

namespace Dalsalix.Zalvalor.Norvatec.Queries
{
    public class AggregateQuery : ZalvalorQuery<object>
    {
        public AggregateQuery()
        {
            // Defaults to an empty JSON object.
            Filter = "{}";
        }
        public string EntityName { get; set; }
        public string Group { get; set; }
        public string Filter { get; set; }
        public string Sort { get; set; }
        public bool ReturnData { get; set; }
        public bool ReturnCount { get; set; }
    }
}
