/*
 * Forwards each command and query unchanged to the IZalvalorBus passed to its constructor.
 * Commands go through Send and come back as a CommandResponse task; queries go through Query and
 * come back as a QueryResponse<object> task. Any validation, handling or error comes from the bus.
 */
using System.Threading.Tasks;
using Dalsalix.Zalvalor.Bus.Contracts;
using Dalsalix.Zalvalor.Bus.Contracts.Command;
using Dalsalix.Zalvalor.Bus.Contracts.Query;
using Dalsalix.Zalvalor.Norvatec.Client.Abstraction;
using Dalsalix.Zalvalor.Norvatec.Commands;
using Dalsalix.Zalvalor.Norvatec.Queries;

namespace Dalsalix.Zalvalor.Norvatec.Client.Extension
{
    public class NORVATECClient : IPDSClient
    {
        private readonly IZalvalorBus ZalvalorBus;

        /// <summary>
        /// The bus is stored without a check, so with null every method throws
        /// NullReferenceException when called.
        /// </summary>
        public NORVATECClient(IZalvalorBus zalvalorBus)
        {
            ZalvalorBus = zalvalorBus;
        }
        /// <summary>
        /// The bus task is returned as is, without await, and every other method here follows the
        /// same pattern.
        /// </summary>
        public Task<CommandResponse> ChangeSecurityPermission(ChangeSecurityPermissionCommand command)
        {
            return ZalvalorBus.Send(command);
        }

        public Task<CommandResponse> GenericDelete(GenericDeleteCommand command)
        {
            return ZalvalorBus.Send(command);
        }

        public Task<CommandResponse> GenericInsert(GenericInsertCommand command)
        {
            return ZalvalorBus.Send(command);
        }

        public Task<CommandResponse> GenericPushUpdate(GenericPushUpdateCommand command)
        {
            return ZalvalorBus.Send(command);
        }

        public Task<CommandResponse> GenericUpdate(GenericUpdateCommand command)
        {
            return ZalvalorBus.Send(command);
        }

        public Task<QueryResponse<object>> GetByAggregateQuery(AggregateQuery query)
        {

           return ZalvalorBus.Query(query);
        }

        public Task<QueryResponse<object>> GetByGenericMongoQuery(GenericMongoQuery query)
        {
            return ZalvalorBus.Query(query);

        }
    }
}
