/*
 * Applies a change of security permissions to every document in one entity collection that matches
 * a filter. The command's filter text is parsed into BSON and narrowed by row-level security for
 * an Update by the current caller. That one filter then serves both the optional archive step and
 * the UpdateMany call. Archiving runs first and completes before the update, so it captures the
 * permissions as they were. The update is a document with one "$set" entry per changed field,
 * stamped with the time and the updating user.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using Newtonsoft.Json;
using Dalsalix.Zalvalor.Bus.Contracts.Command;
using Dalsalix.Zalvalor.Bus.ServiceBus.Command;
using Dalsalix.Zalvalor.GraphQL.Entity;
using Dalsalix.Zalvalor.Infrastructure.Repository;
using Dalsalix.Zalvalor.Norvatec.AssemblyServices;
using Dalsalix.Zalvalor.Norvatec.Common;
using Dalsalix.Zalvalor.Security.Claims;
using Dalsalix.Zalvalor.Security.Injection.Contract;
using Dalsalix.Zalvalor.Security.Models;
using Dalsalix.Zalvalor.Validator.Contract;

namespace Dalsalix.Zalvalor.Norvatec.CommandHandlers
{
    public class ChangeSecurityPermissionCommandHandler : ZalvalorCommandHandlerAsync<Commands.ChangeSecurityPermissionCommand>
    {
        public ISecurityDataProvider SecurityDataProvider { get; set; }
        public MongoRepository MongoRepository { get; set; }
        public IZalvalorValidator<Commands.ChangeSecurityPermissionCommand> Validator { get; set; }
        public IAssemblyLoaderService AssemblyLoaderService { get; set; }
        public IDefaultValueInjection DefaultValueInjection { get; set; }
        public IRowLevelSecurityInjection RowLevelSecurityInjection { get; set; }

        /// <summary>
        /// Full type name that DoArchive resolves at runtime through AssemblyLoaderService; the
        /// archive record is deserialized into that type.
        /// </summary>
        public string EntitySecurityPermissionsArchiveTypeName = "Dalsalix.Zalvalor.DataDefination.Core.PrimaryEntities.PlatformDataService.EntitySecurityPermissionsArchive";

        public ChangeSecurityPermissionCommandHandler
            (
                IZalvalorValidator<Commands.ChangeSecurityPermissionCommand> validator,
                MongoRepository mongoRepository,
                ISecurityDataProvider securityDataProvider,
                IAssemblyLoaderService assemblyLoaderService,
                IRowLevelSecurityInjection rowLevelSecurityInjection,
                IDefaultValueInjection defaultValueInjection
            )
        {
            MongoRepository = mongoRepository;
            Validator = validator;
            SecurityDataProvider = securityDataProvider;
            AssemblyLoaderService = assemblyLoaderService;
            RowLevelSecurityInjection = rowLevelSecurityInjection;
            DefaultValueInjection = defaultValueInjection;
        }

        public override Task<ZalvalorValidationResult> Validate(Commands.ChangeSecurityPermissionCommand command)
        {
            return Task.FromResult(Validator.PerformValidation(command));
        }

        public override async Task<CommandResponse> Handle(Commands.ChangeSecurityPermissionCommand command)
        {
            var authData = SecurityDataProvider.GetAuthData();
            // Text that does not parse as BSON throws here, before anything is archived or
            // written.
            FilterDefinition<BsonDocument> filter = BsonSerializer.Deserialize<BsonDocument>(command.Filter);
            // The narrowed filter is reused for the archive lookup and the update, so both act on
            // the same set of documents.
            filter = RowLevelSecurityFilterInjection.InjectRowLevelSecurityFilter(filter, NorvatecActionEnum.Update, authData);

            if (command.IsArchiveRequired)
            {
                // Runs synchronously and before the update, so the archive holds the permissions
                // from before the change.
                DoArchive(command, filter);
            }

            // The collection is named directly by command.EntityName. Success is true even when
            // the filter matched nothing; the UpdateResult in Result carries the matched and
            // modified counts.
            var updateResult = await MongoRepository.GetCollection<BsonDocument>(command.EntityName)
                .UpdateManyAsync(filter,
                BuildUpdateDocument(command, authData));

            return new CommandResponse
            {
                Success = true,
                Result = updateResult
            };
        }

        private BsonDocument BuildUpdateDocument(Commands.ChangeSecurityPermissionCommand command, AuthData authData)
        {
            // Each field is added under its own "$set" key, for example
            // {"$set":{IdsAllowedToRead:[…]}, "$set":{LastUpdateDate:…}}. Duplicate names must be
            // allowed, or the second Add with the same name would throw.
            var setDocument = new BsonDocument(allowDuplicateNames: true);

            // An empty list is skipped, not written. A permission list therefore cannot be cleared
            // through this command: IdsAllowedToRead = [] leaves the stored value unchanged.
            if (command.IdsAllowedToDelete.Any())
            {
                setDocument.Add("$set", new BsonDocument("IdsAllowedToDelete", BsonValue.Create(command.IdsAllowedToDelete)));
            }

            if (command.IdsAllowedToRead.Any())
            {
                setDocument.Add("$set", new BsonDocument("IdsAllowedToRead", BsonValue.Create(command.IdsAllowedToRead)));
            }

            if (command.IdsAllowedToUpdate.Any())
            {
                setDocument.Add("$set", new BsonDocument("IdsAllowedToUpdate", BsonValue.Create(command.IdsAllowedToUpdate)));
            }

            if (command.RolesAllowedToDelete.Any())
            {
                setDocument.Add("$set", new BsonDocument("RolesAllowedToDelete", BsonValue.Create(command.RolesAllowedToDelete)));
            }

            if (command.RolesAllowedToUpdate.Any())
            {
                setDocument.Add("$set", new BsonDocument("RolesAllowedToUpdate", BsonValue.Create(command.RolesAllowedToUpdate)));
            }

            if (command.RolesAllowedToRead.Any())
            {
                setDocument.Add("$set", new BsonDocument("RolesAllowedToRead", BsonValue.Create(command.RolesAllowedToRead)));
            }

            // These two stamps are always added, so an update with every list empty still changes
            // LastUpdateDate and LastUpdatedBy.
            setDocument.Add("$set", new BsonDocument("LastUpdateDate", BsonValue.Create(DateTime.UtcNow)));
            setDocument.Add("$set", new BsonDocument("LastUpdatedBy", BsonValue.Create(authData.UserId.ToString())));

            return setDocument;
        }

        private void DoArchive(Commands.ChangeSecurityPermissionCommand command, FilterDefinition<BsonDocument> filter)
        {
            // Resolved before the match count is known, so the lookup runs even when no archive
            // gets written.
            Type archiveType = AssemblyLoaderService.GetType(this.EntitySecurityPermissionsArchiveTypeName);

            // Loads every matching document into memory only to count them.
            var documents = MongoRepository.GetCollection<BsonDocument>(command.EntityName)
                .Find(filter).ToList();

            // An archive is written only when exactly one document matches; zero matches or two or
            // more write nothing.
            if (documents.Count == 1)
            {
                // The document is deserialized into the concrete type named by
                // command.EntityFullName, then cast to EntityBase to read its permission fields.
                EntityBase entityDocument = (EntityBase)BsonSerializer.Deserialize(documents[0], AssemblyLoaderService.GetType(command.EntityFullName));

                // The property names become the JSON keys (IdsAllowedToRead, EntityName,
                // ReferenceId, Id, and so on), and the archive type is filled through those keys.
                // The Write lists are archived too, although the update never sets them. The fresh
                // Guid makes each archive a new record.
                var archiveDocument = new
                {
                    entityDocument.IdsAllowedToRead,
                    entityDocument.IdsAllowedToWrite,
                    entityDocument.IdsAllowedToUpdate,
                    entityDocument.IdsAllowedToDelete,
                    entityDocument.RolesAllowedToRead,
                    entityDocument.RolesAllowedToWrite,
                    entityDocument.RolesAllowedToUpdate,
                    entityDocument.RolesAllowedToDelete,
                    entityDocument.ItemId,
                    command.EntityName,
                    command.ReferenceId,
                    Id = Guid.NewGuid().ToString()
                };

                // The JSON round trip maps the anonymous object onto a type known only at runtime.
                EntityBase entitySecurityPermissionArchive = (EntityBase)JsonConvert.DeserializeObject(
                JsonConvert.SerializeObject(archiveDocument), archiveType);

                // Default values are injected first, then row-level security, in the same order
                // the insert handler uses.
                this.DefaultValueInjection.Inject(entitySecurityPermissionArchive);
                this.RowLevelSecurityInjection.Inject(entitySecurityPermissionArchive);

                // Written to a fixed collection, whichever entity collection was updated.
                MongoRepository.Save(entitySecurityPermissionArchive, "EntitySecurityPermissionsArchives");
            }
        }
    }
}
