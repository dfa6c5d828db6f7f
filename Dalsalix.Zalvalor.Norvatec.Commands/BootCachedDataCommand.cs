/*
 * Command that carries, beyond its base type's fields, only a choice between the read model and
 * the write model.
 */
using Dalsalix.Zalvalor.Bus.Contracts.Command;

namespace Dalsalix.Zalvalor.Norvatec.Commands
{
    public enum ModelTypeEnum
    {
        ReadModel,
        WriteModel
    }

    public class BootCachedDataCommand : ZalvalorCommand
    {
        public ModelTypeEnum ModelType { get; set; }
    }
}
