/*
 * Command that names an entity type, by short and full name, together with a filter string.
 */
using Dalsalix.Zalvalor.Bus.Contracts.Command;

namespace Dalsalix.Zalvalor.Norvatec.Commands
{
    public class GenericDeleteCommand : ZalvalorCommand
    {
        public string TypeName { get; set; }
        public string TypeFullName { get; set; }
        public string Filter { get; set; }
    }
}
