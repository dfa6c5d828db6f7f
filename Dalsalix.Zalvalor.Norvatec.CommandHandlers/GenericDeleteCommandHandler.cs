/*
 * Deletes every document in the collection named by the command's TypeName that matches its
 * filter, after adding row-level security for a Delete by the current caller. It then publishes a
 * "<TypeName>.Deleted" event that carries the serialized command.
 */
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using Newtonsoft.Json;
using Dalsalix.Zalvalor.Bus.Contracts;
using Dalsalix.Zalvalor.Bus.Contracts.Command;
using Dalsalix.Zalvalor.Bus.ServiceBus.Command;
using Dalsalix.Zalvalor.Events;
using Dalsalix.Zalvalor.Infrastructure.Repository;
using Dalsalix.Zalvalor.Norvatec.Commands;
using Dalsalix.Zalvalor.Norvatec.Common;
using Dalsalix.Zalvalor.Security.Claims;
using Dalsalix.Zalvalor.Validator.Contract;

namespace Dalsalix.Zalvalor.Norvatec.CommandHandlers
{
    public class GenericDeleteCommandHandler : ZalvalorCommandHandlerAsync<GenericDeleteCommand>
    {
        public IZalvalorValidator<GenericDeleteCommand> Validator { get; set; }
        public ISecurityDataProvider SecurityDataProvider { get; set; }
        public MongoRepository Repository { get; set; }
        public IZalvalorBus ZalvalorBus { get; set; }

        public GenericDeleteCommandHandler(
         IZalvalorValidator<GenericDeleteCommand> validator,
         ISecurityDataProvider securityDataProvider,
         MongoRepository repository,
         IZalvalorBus zalvalorBus)
        {
            Validator = validator;
            SecurityDataProvider = securityDataProvider;
            Repository = repository;
            ZalvalorBus = zalvalorBus;
        }

        public override Task<ZalvalorValidationResult> Validate(GenericDeleteCommand command)
        {
            // Delegates to the injected validator for this command type.
            return Task.FromResult(Validator.PerformValidation(command));
        }

        public override async Task<CommandResponse> Handle(GenericDeleteCommand command)
        {
            CommandResponse response = new CommandResponse();
            string typeName = command.TypeName;

            // TypeName is used as the collection name as given; the insert handler instead appends
            // "s".
            var collection = Repository.GetCollection<BsonDocument>(typeName);
            FilterDefinition<BsonDocument> filter = BsonSerializer.Deserialize<BsonDocument>(command.Filter);
            filter = RowLevelSecurityFilterInjection.InjectRowLevelSecurityFilter(filter, NorvatecActionEnum.Delete, SecurityDataProvider.GetAuthData());

            // Zero matches is not an error: the handler still reports success and still publishes
            // the event.
            var result = await collection.DeleteManyAsync(filter);

            // Runs only after the delete has finished. If publishing throws, the documents are
            // already gone.
            await PublishGenericEvent(command);

            response.Result = result;
            response.Success = true;

            return response;
        }

        private Task PublishGenericEvent(GenericDeleteCommand command)
        {
            var genericEvent = new GenericEvent()
            {
                EventType = command.TypeName + ".Deleted",
                EventTriggeredByJsonPayload = JsonConvert.SerializeObject(command)
            };

            return ZalvalorBus.PublishUsingMedia(genericEvent);
        }
    }
}
