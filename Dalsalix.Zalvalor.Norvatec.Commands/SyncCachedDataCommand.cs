/*
 * Command that carries only a read-or-write model choice, like the boot command.
 */
using Dalsalix.Zalvalor.Bus.Contracts.Command;

namespace Dalsalix.Zalvalor.Norvatec.Commands
{
    public class SyncCachedDataCommand : ZalvalorCommand
    {
        public ModelTypeEnum ModelType { get; set; }
    }
}
