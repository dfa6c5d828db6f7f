/*
 * Command that carries a short and full type name, entity data as a JSON object, and a filter
 * string.
 */
using Newtonsoft.Json.Linq;
using Dalsalix.Zalvalor.Bus.Contracts.Command;

namespace Dalsalix.Zalvalor.Norvatec.Commands
{
    public class GenericPushUpdateCommand : ZalvalorCommand
    {
        public string TypeName { get; set; }
        public string TypeFullName { get; set; }
        public JObject EntityData { get; set; }
        public string Filter { get; set; }
    }
}
