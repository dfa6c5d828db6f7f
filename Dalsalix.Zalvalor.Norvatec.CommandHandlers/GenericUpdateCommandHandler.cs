/*
 * Applies a partial update to every MongoDB document in one entity collection that matches a
 * filter supplied by the caller, and overwrites each sent field, lists included. Validate resolves
 * the entity type from TypeFullName and binds the raw entity data to it for the base entity
 * validator. Handle then narrows the filter with row-level security and checks the caller's roles
 * against column permissions cached in Redis. Only if that passes does it write with
 * UpdateManyAsync and publish a "<TypeName>.Updated" event carrying the whole command. Because the
 * bound object is kept in instance properties, one instance must not serve concurrent commands.
 */
using Dalsalix.Zalvalor.Norvatec.Common;
using Dalsalix.Zalvalor.Norvatec.Commands;
using Dalsalix.Zalvalor.Bus.ServiceBus.Command;
using Dalsalix.Zalvalor.Bus.Contracts.Command;
using Dalsalix.Zalvalor.GraphQL.Entity;
using Dalsalix.Zalvalor.Infrastructure.Repository;
using Dalsalix.Zalvalor.Bus.Contracts;
using Dalsalix.Zalvalor.Events;
using Dalsalix.Zalvalor.Security.Claims;
using Dalsalix.Zalvalor.Security.Models;
using Dalsalix.Zalvalor.Validator.Contract;
using Dalsalix.Zalvalor.Validator.Utility;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using System.Linq;
using Dalsalix.Zalvalor.Norvatec.TagValidationInfrastructure.Contracts;
using Validators.Security;
using Dalsalix.Zalvalor.Norvatec.Models.Domain;
using Dalsalix.Zalvalor.Norvatec.RedisCacheStorage;
using Dalsalix.Zalvalor.Norvatec.AssemblyServices;

namespace Dalsalix.Zalvalor.Norvatec.CommandHandlers
{
    public class GenericUpdateCommandHandler : ZalvalorCommandHandlerAsync<GenericUpdateCommand>
    {    
        public ISecurityDataProvider SecurityDataProvider { get; set; }
        public IBaseEntityValidator BaseEntityValidator { get; set; }
        public IZalvalorValidator<RowLevelSecurityValidatorModel> RowLevelSecurityValidator { get; set; }
        public IZalvalorBus ZalvalorBus { get; set; }
        public EntityBase RequestedNorvatecObject { get; set; }
        public Type RequestedNorvatecEntityType { get; set; }
        public MongoRepository MongoRepository { get; set; }
        public IRedisCacheStorage RedisCacheStorage { get; set; }
        public IAssemblyLoaderService AssemblyLoaderService { get; set; }

        public GenericUpdateCommandHandler(IRedisCacheStorage redisCacheStorage, MongoRepository repository, ISecurityDataProvider securityDataProvider, IBaseEntityValidator baseEntityValidator, IZalvalorValidator<RowLevelSecurityValidatorModel> rowLevelSecurityValidator, IZalvalorBus zalvalorBus, IAssemblyLoaderService assemblyLoaderService)
        {
            RedisCacheStorage = redisCacheStorage;
            SecurityDataProvider = securityDataProvider;
            BaseEntityValidator = baseEntityValidator;
            RowLevelSecurityValidator = rowLevelSecurityValidator;
            ZalvalorBus = zalvalorBus;
            MongoRepository = repository;
            AssemblyLoaderService = assemblyLoaderService;                   
        }

        /// <summary>
        /// This must run before Handle, because it fills RequestedNorvatecObject and
        /// RequestedNorvatecEntityType, which the update reads.
        /// </summary>
        public override Task<ZalvalorValidationResult> Validate  (GenericUpdateCommand   command)
        {
            DoTypeConversion(command); 
            return Task.FromResult(BaseEntityValidator.IsSatisfiedby(RequestedNorvatecObject, command.TypeName, false).ToZalvalorValidationResult());
        }

        public override async Task<CommandResponse> Handle(GenericUpdateCommand command)
        {
            var authData = SecurityDataProvider.GetAuthData();            

            FilterDefinition<BsonDocument> filter = BsonSerializer.Deserialize<BsonDocument>(command.Filter);
            filter = filter.InjectRowLevelSecurityFilter(Common.NorvatecActionEnum.Update, authData);

            // This check runs after the filter is built but before anything is written. A failure
            // only produces a response with Success false.
            var validationResult = await ValidateColumnLevelSecurity(command, authData);

            if (validationResult.Item1)
            {            
                await DoUpdateBasedOnFilter(command, filter, authData);
                await PublishGenericEvent(command);
            }
            
            return new CommandResponse
            {
                Success = validationResult.Item1,
                ValidationResult = validationResult.Item2
            };
        }

        /// <summary>
        /// Checks two levels. The caller needs one role that appears in the entity-wide
        /// permissions, and then each EntityData key needs a column entry that shares a role with
        /// the caller. If Roles or the entity permissions are null, the check fails immediately.
        /// </summary>
        private async Task<(bool, ZalvalorValidationResult)> ValidateColumnLevelSecurity(GenericUpdateCommand command, AuthData authData)
        {
            var validationResult = new ZalvalorValidationResult();

            // The permission record is looked up by TypeName, and the call blocks until the cache
            // answers.
            var colSecConfig = RedisCacheStorage.Get<EntityColumnPermisssion>(command.TypeName, "").GetAwaiter().GetResult();

            if (authData.Roles == null || colSecConfig.Permissions == null || !colSecConfig.Permissions.Any(p => authData.Roles.Contains(p)))
            {
                validationResult.AddError("Don't have permission to update entity", "Column level security failed", "", "");
                return (false, validationResult);
            }

            foreach (var propertyInfo in command.EntityData)
            {
                // Keys must equal ColumnName exactly, including case. The first unmatched key ends
                // the check with a single error.
                if (!(colSecConfig.Attributes.Any(a => (a.ColumnName == propertyInfo.Key && a.Permissions != null && a.Permissions.Any(p => authData.Roles.Contains(p))))))
                {
                    validationResult.AddError($"Don't have permission to update column {propertyInfo.Key}", "Column level security failed", "", "");
                    return (false, validationResult);
                }
            }

            return (true, validationResult);
        }

        private void DoTypeConversion(GenericUpdateCommand command)
        {
            RequestedNorvatecEntityType = AssemblyLoaderService.GetType(command.TypeFullName);

            // If the resolved type does not derive from EntityBase, this throws
            // InvalidCastException.
            RequestedNorvatecObject = (EntityBase)command.EntityData.ToObject(RequestedNorvatecEntityType);   
        }


        /// <summary>
        /// Values come from the bound object, not from the JSON, so they carry the property's CLR
        /// type after conversion.
        /// </summary>
        private Dictionary<string, object> BuildUpdatableAttributes(AuthData authData, GenericUpdateCommand command)
        {
            // Audit fields are always written. If the same keys also appear in EntityData, the
            // audit values stay.
            var updatableAttributes = new Dictionary<string, object>
            {
                {"LastUpdateDate", DateTime.UtcNow},
                {"LastUpdatedBy",  authData.UserId.ToString()}
            };
            

            foreach (var propertyInfo in command.EntityData)
            {
                // The property lookup ignores case, as ToObject does, and the value is written
                // under the property's name; if no property matches, the stored value becomes null.
                var prop = RequestedNorvatecEntityType.GetProperty(propertyInfo.Key, BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance);
                var reqVal = prop?.GetValue(RequestedNorvatecObject);

                // Keys that differ only in case map to the same property, and TryAdd keeps the
                // first.
                updatableAttributes.TryAdd(prop?.Name ?? propertyInfo.Key, reqVal);
            }

            return updatableAttributes;
        }       

        /// <summary>
        /// Example: {Title: "x", Labels: List["a","b"]} becomes {$set: {LastUpdateDate,
        /// LastUpdatedBy, Title: "x", Labels: ["a","b"]}}, so stored Labels ["c"] becomes
        /// ["a","b"].
        /// </summary>
        private Task DoUpdateBasedOnFilter(GenericUpdateCommand command, FilterDefinition<BsonDocument> filter, AuthData authData)
        {
            var updatedAttributes = BuildUpdatableAttributes(authData, command);

            // Every attribute goes into one "$set" operator document.
            var update = new BsonDocument("$set", new BsonDocument());

            foreach(var attr in updatedAttributes)
            {
                // A null value has a null namespace, so it reaches the last branch and is stored
                // as BSON null.
                var attributeNamespace = attr.Value?.GetType()?.Namespace;
                BsonDocument body = new BsonDocument();

                // Types outside System namespaces, enums aside, are serialized to JSON and stored
                // as embedded documents.
                if (attributeNamespace != null && !attributeNamespace.ToLower().StartsWith("system") && !(attr.Value is Enum))
                {
                    var objBody = BsonSerializer.Deserialize<BsonDocument>(JsonConvert.SerializeObject(attr.Value));
                    body = new BsonDocument(attr.Key, objBody);
                }
                else if (attributeNamespace == "System.Collections.Generic")
                {
                    //treat array properties as normal props
                    var arrBody = BsonSerializer.Deserialize<BsonArray>(JsonConvert.SerializeObject(attr.Value));
                    // Generic collections go through JSON into a BSON array that replaces the
                    // stored array as a whole.
                    body = new BsonDocument(attr.Key, arrBody);
                }
                else
                {
                    // treat value properties as normal attributes
                    var valueBody = attr.Value != null ? BsonValue.Create(attr.Value) : BsonNull.Value;
                    // Plain arrays such as string[] and enums reach this branch too and are mapped
                    // by BsonValue.Create.
                    body = new BsonDocument(attr.Key, valueBody);
                }

                // The "$set" document was created up front, so this adds to it directly.
                update["$set"].AsBsonDocument.AddRange(body);
            }

            
            // The collection is named by TypeName. Every matching document changes, and zero
            // matches is not reported.
            return MongoRepository.GetCollection<BsonDocument>(command.TypeName).UpdateManyAsync(filter, update);                        
        }


        private Task PublishGenericEvent(GenericUpdateCommand command)
        {
            var genericEvent = new GenericEvent
            {
                EventType = $"{command.TypeName}.Updated",
                EventTriggeredByJsonPayload = JsonConvert.SerializeObject(command)
            };

            // The publish is awaited in Handle only after the write completes, so the event
            // follows a finished update.
            return ZalvalorBus.PublishUsingMedia(genericEvent);
        }
    }


}
