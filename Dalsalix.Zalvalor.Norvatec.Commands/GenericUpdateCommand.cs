/*
 * Carries the same four fields as the push-update command: two type names, JSON entity data and a
 * filter string.
 */
using Newtonsoft.Json.Linq;
using Dalsalix.Zalvalor.Bus.Contracts.Command;

namespace Dalsalix.Zalvalor.Norvatec.Commands
{
    public class GenericUpdateCommand : ZalvalorCommand
    {
        public string TypeName { get; set; }
        public string TypeFullName { get; set; }
        public JObject EntityData { get; set; }
        public string Filter { get; set; }
    }
}
