/*
 * GraphQL request body with an operation name, a named query, the query text, and variables as a
 * JSON object.
 */
using Newtonsoft.Json.Linq;

namespace Dalsalix.Zalvalor.Norvatec.Models.ViewModels
{
    public class GraphQlQuery
    {
        public string OperationName { get; set; }
        public string NamedQuery { get; set; }
        public string Query { get; set; }
        public JObject Variables { get; set; }
    }
}
