/*
 * Declares the client calls a host makes to the platform data service: five commands that each
 * answer with a CommandResponse, and two queries whose QueryResponse carries untyped object data,
 * which the example host resolves from its container and calls by message type.
 */
using System.Threading.Tasks;
using Dalsalix.Zalvalor.Bus.Contracts.Command;
using Dalsalix.Zalvalor.Bus.Contracts.Query;
using Dalsalix.Zalvalor.Norvatec.Commands;
using Dalsalix.Zalvalor.Norvatec.Queries;

namespace Dalsalix.Zalvalor.Norvatec.Client.Abstraction
{
    public interface IPDSClient
    {
        Task<CommandResponse> ChangeSecurityPermission(ChangeSecurityPermissionCommand command);
        Task<CommandResponse> GenericDelete(GenericDeleteCommand command);
        Task<CommandResponse> GenericInsert(GenericInsertCommand command);
        Task<CommandResponse> GenericPushUpdate(GenericPushUpdateCommand command);
        Task<CommandResponse> GenericUpdate(GenericUpdateCommand command);
        Task<QueryResponse<object>> GetByAggregateQuery(AggregateQuery query);
        Task<QueryResponse<object>> GetByGenericMongoQuery(GenericMongoQuery query);
    }
}
