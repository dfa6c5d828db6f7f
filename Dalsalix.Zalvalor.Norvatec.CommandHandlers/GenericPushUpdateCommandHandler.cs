/*
 * Applies a partial update to every MongoDB document in one entity collection that matches a
 * filter supplied by the caller, and merges list values into stored arrays instead of replacing
 * them. Validate resolves the entity type, binds the raw entity data to it and runs the base
 * entity validator. Handle then folds row-level security into the filter and checks the caller's
 * roles against column permissions cached in Redis. Only if that check passes does Handle issue
 * one UpdateManyAsync and publish an "Updated" event. The resolved type and the bound object live
 * in instance properties between the two calls, so Validate must run first on the same instance.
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
    public class GenericPushUpdateCommandHandler : ZalvalorCommandHandlerAsync<GenericPushUpdateCommand>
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

        public GenericPushUpdateCommandHandler(IRedisCacheStorage redisCacheStorage, MongoRepository repository, ISecurityDataProvider securityDataProvider, IBaseEntityValidator baseEntityValidator, IZalvalorValidator<RowLevelSecurityValidatorModel> rowLevelSecurityValidator, IZalvalorBus zalvalorBus, IAssemblyLoaderService assemblyLoaderService)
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
        /// Validate runs before Handle and sets RequestedNorvatecObject and RequestedNorvatecEntityType,
        /// which BuildUpdatableAttributes later reads; calling Handle on a fresh instance without
        /// Validate leaves them null.
        /// </summary>
        public override Task<ZalvalorValidationResult> Validate  (GenericPushUpdateCommand   command)
        {
            // This must come first, because the validator on the next line receives
            // RequestedNorvatecObject, which this call assigns.
            DoTypeConversion(command); 
            return Task.FromResult(BaseEntityValidator.IsSatisfiedby(RequestedNorvatecObject, command.TypeName, false).ToZalvalorValidationResult());
        }

        public override async Task<CommandResponse> Handle(GenericPushUpdateCommand command)
        {
            var authData = SecurityDataProvider.GetAuthData();            

            FilterDefinition<BsonDocument> filter = BsonSerializer.Deserialize<BsonDocument>(command.Filter);
            // The same narrowed filter, built from the caller's auth data and the Update action,
            // is the one UpdateManyAsync receives later.
            filter = filter.InjectRowLevelSecurityFilter(Common.NorvatecActionEnum.Update, authData);

            var validationResult = await ValidateColumnLevelSecurity(command, authData);

            // If column security fails, nothing is written and no event is published, but the
            // response still returns normally with Success false and the error.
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
        /// Checks two levels. The caller needs a role that appears in the entity-wide permissions,
        /// and every EntityData key must name a column whose own list shares a role with the
        /// caller. The check stops at the first failure, so there is at most one error. Example:
        /// with roles ["Editor"], columns Title:["Editor"] and Price:["Admin"], and data {Title,
        /// Price}, Title passes and the check fails on Price.
        /// </summary>
        private async Task<(bool, ZalvalorValidationResult)> ValidateColumnLevelSecurity(GenericPushUpdateCommand command, AuthData authData)
        {
            var validationResult = new ZalvalorValidationResult();

            var colSecConfig = RedisCacheStorage.Get<EntityColumnPermisssion>(command.TypeName, "").GetAwaiter().GetResult();

            if (authData.Roles == null || colSecConfig.Permissions == null || !colSecConfig.Permissions.Any(p => authData.Roles.Contains(p)))
            {
                validationResult.AddError("Don't have permission to update entity", "Column level security failed", "", "");
                return (false, validationResult);
            }

            // ColumnName is matched with exact, case-sensitive equality, unlike the
            // case-insensitive lookup in BuildUpdatableAttributes. Empty EntityData passes this
            // loop without any check.
            foreach (var propertyInfo in command.EntityData)
            {
                if (!(colSecConfig.Attributes.Any(a => (a.ColumnName == propertyInfo.Key && a.Permissions != null && a.Permissions.Any(p => authData.Roles.Contains(p))))))
                {
                    validationResult.AddError($"Don't have permission to update column {propertyInfo.Key}", "Column level security failed", "", "");
                    return (false, validationResult);
                }
            }

            return (true, validationResult);
        }

        private void DoTypeConversion(GenericPushUpdateCommand command)
        {
            RequestedNorvatecEntityType = AssemblyLoaderService.GetType(command.TypeFullName);

            // The cast throws InvalidCastException if the resolved type does not derive from
            // EntityBase.
            RequestedNorvatecObject = (EntityBase)command.EntityData.ToObject(RequestedNorvatecEntityType);   
        }


        /// <summary>
        /// Each value is read back from the bound object, so it has the property's CLR type rather
        /// than the JSON token's type.
        /// </summary>
        private Dictionary<string, object> BuildUpdatableAttributes(AuthData authData, GenericPushUpdateCommand command)
        {
            // Audit fields are always set. If EntityData also sends LastUpdateDate or
            // LastUpdatedBy, the audit values stay.
            var updatableAttributes = new Dictionary<string, object>
            {
                {"LastUpdateDate", DateTime.UtcNow},
                {"LastUpdatedBy",  authData.UserId.ToString()}
            };
            

            foreach (var propertyInfo in command.EntityData)
            {
                // Keys are matched against property names ignoring case, as ToObject does, and the
                // value is written under the property's name; a key with no matching property is
                // written as null.
                var prop = RequestedNorvatecEntityType.GetProperty(propertyInfo.Key, BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance);
                var reqVal = prop?.GetValue(RequestedNorvatecObject);

                // TryAdd keeps the first entry. Keys such as "name" and "Name" resolve to one
                // property, and only the first is written.
                updatableAttributes.TryAdd(prop?.Name ?? propertyInfo.Key, reqVal);
            }

            return updatableAttributes;
        }       

        /// <summary>
        /// Example: {Title: "x", Labels: List["a","b"]} plus the audit fields becomes {$set:
        /// {LastUpdateDate, LastUpdatedBy, Title: "x"}, $addToSet: {Labels: {$each: ["a","b"]}}}.
        /// Because the audit fields are always present, $set is never empty.
        /// </summary>
        private Task DoUpdateBasedOnFilter(GenericPushUpdateCommand command, FilterDefinition<BsonDocument> filter, AuthData authData)
        {
            var updatedAttributes = BuildUpdatableAttributes(authData, command);

            // Each attribute joins the one "$set" or "$addToSet" operator document.
            var update = new BsonDocument();

            foreach(var attr in updatedAttributes)
            {
                // A null value has no type, so it falls to the last branch and is stored as BSON
                // null.
                var attributeNamespace = attr.Value?.GetType()?.Namespace;
                var attrType = attr.Value?.GetType();
                BsonDocument body = new BsonDocument();
                var isArray = false;
                
                if (attr.Value != null)
                    isArray = attrType.IsArray;
                    

                // Values whose types are outside System namespaces, enums aside, are treated as
                // nested objects and stored as whole sub-documents through a JSON round trip.
                if (attributeNamespace != null && !attributeNamespace.ToLower().StartsWith("system") && !(attr.Value is Enum))
                {
                    var objBody = BsonSerializer.Deserialize<BsonDocument>(JsonConvert.SerializeObject(attr.Value));

                    body = new BsonDocument(attr.Key, objBody);

                }
                else if (attributeNamespace == "System.Collections.Generic")
                {
                    // Generic collections such as List<T> are converted through JSON and wrapped
                    // in $each. This makes $addToSet add each element that is not already stored,
                    // rather than adding the list as one element.
                    var arrBody = BsonSerializer.Deserialize<BsonArray>(JsonConvert.SerializeObject(attr.Value));
                    isArray = true;

                    body = new BsonDocument(attr.Key, new BsonDocument("$each", arrBody));
                }
                else
                {
                    // System-namespace values, arrays such as string[], and enums are handled
                    // here. For example, BsonValue.Create maps a DateTime to a BSON date.
                    var valueBody = attr.Value != null ? BsonValue.Create(attr.Value) : BsonNull.Value;

                    // A "Tags" array is not merged but replaced under $set. For example, stored
                    // ["x"] with ["y"] sent gives ["y"].
                    if (isArray && attr.Key != "Tags")
                        body = new BsonDocument(attr.Key, new BsonDocument("$each", valueBody));
                    else
                        body = new BsonDocument(attr.Key, valueBody);
                }

                // GetValue with a default returns the existing operator document or a new one.
                // AddRange returns that document, so each operator is created on first use and
                // collects the fields that follow.
                if (!isArray || attr.Key == "Tags")
                    update["$set"] = update.GetValue("$set", new BsonDocument()).AsBsonDocument.AddRange(body);
                else
                    update["$addToSet"] = update.GetValue("$addToSet", new BsonDocument()).AsBsonDocument.AddRange(body);
            }

            
            // The collection is chosen by TypeName, while the type comes from TypeFullName. A
            // filter with zero matches is not reported.
            return MongoRepository.GetCollection<BsonDocument>(command.TypeName).UpdateManyAsync(filter, update);                        
        }


        /// <summary>
        /// The payload is the whole command, filter included, serialized to JSON.
        /// </summary>
        private Task PublishGenericEvent(GenericPushUpdateCommand command)
        {
            var genericEvent = new GenericEvent
            {
                EventType = $"{command.TypeName}.Updated",
                EventTriggeredByJsonPayload = JsonConvert.SerializeObject(command)
            };

            return ZalvalorBus.PublishUsingMedia(genericEvent);
        }
    }


}
