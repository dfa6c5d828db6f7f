/*
 * Command that carries a short and full type name and one entity object, typed as the shared
 * entity base class.
 */
using Newtonsoft.Json.Linq;
using Dalsalix.Zalvalor.Bus.Contracts.Command;
using Dalsalix.Zalvalor.GraphQL.Entity;

namespace Dalsalix.Zalvalor.Norvatec.Commands
{
    public class GenericInsertCommand : ZalvalorCommand
    {
        public string TypeName { get; set; }
        public string TypeFullName { get; set; }
        public EntityBase EntityData { get; set; }
    }
}
