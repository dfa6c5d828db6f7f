/*
 * Serves generic paged reads from a MongoDB collection named by the query, applying row-level and
 * column-level security. Handle deserializes the filter and sort JSON and adds a row-level filter
 * from the caller's auth data and cached roles. It optionally counts matches, then trims the
 * requested fields to those the roles may see and builds a projection from them. Matching
 * documents are deserialized into the entity type that the assembly loader resolves by full name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using Newtonsoft.Json;
using Dalsalix.Zalvalor.Bus.Contracts.Query;
using Dalsalix.Zalvalor.Bus.ServiceBus.Query;
using Dalsalix.Zalvalor.Norvatec.AssemblyServices;
using Dalsalix.Zalvalor.Norvatec.Common;
using Dalsalix.Zalvalor.Norvatec.Models.Domain;
using Dalsalix.Zalvalor.Norvatec.Queries;
using Dalsalix.Zalvalor.Norvatec.RedisCacheStorage;
using Dalsalix.Zalvalor.Infrastructure.Repository;
using Dalsalix.Zalvalor.Security.Claims;
using Dalsalix.Zalvalor.Validator.Contract;

namespace Dalsalix.Zalvalor.Norvatec.QueryHandlers
{
    public class GenericMongoQueryHandler : ZalvalorQueryHandler<object, GenericMongoQuery>
    {
        public GenericMongoQueryHandler(IRedisCacheStorage redisCacheStorage, ISecurityDataProvider securityDataProvider,
            MongoRepository mongoRepository,
            IZalvalorValidator<GenericQuery> validator,
            IAssemblyLoaderService assemblyLoaderService)
        {
            RedisCacheStorage = redisCacheStorage;
            SecurityDataProvider = securityDataProvider;
            MongoRepository = mongoRepository;
            Validator = validator;
            AssemblyLoaderService = assemblyLoaderService;
        }

        public ISecurityDataProvider SecurityDataProvider { get; set; }
        public MongoRepository MongoRepository { get; set; }
        public IZalvalorValidator<GenericQuery> Validator { get; set; }
        public IAssemblyLoaderService AssemblyLoaderService { get; set; }
        public IRedisCacheStorage RedisCacheStorage { get; set; }

        public override ZalvalorValidationResult Validate(GenericMongoQuery query)
        {
            return Validator.PerformValidation(query);
        }

        public override QueryResponse<object> Handle(GenericMongoQuery query)
        {
            var response = new QueryResponse<object>();
            var collection = MongoRepository.GetCollection<BsonDocument>(query.TypeName);
            var allRoles = RedisCacheStorage.GetAllRoles()
                .GetAwaiter()
                .GetResult();
            FilterDefinition<BsonDocument> filter = BsonSerializer.Deserialize<BsonDocument>(query.Filter);
            filter = filter.InjectRowLevelSecurityFilter(Common.NorvatecActionEnum.Read, SecurityDataProvider.GetAuthData(),
                allRoles);
            var sort = BsonSerializer.Deserialize<BsonDocument>(query.Sort);

            if (query.ReturnCount)
            {
                // The count runs on the row-filtered query before any column trimming or paging,
                // so it is the total of readable rows across all pages.
                response.TotalCount = Convert.ToInt32(collection.CountDocuments(filter));
            }

            // Overwrites the caller's field list on the query object itself; BuildProjection and
            // the check below read the trimmed list.
            query.ProjectedFields = InjectColumnLevelSecurity(query, allRoles);

            var projection = BuildProjection(query);
            // An empty permitted field list returns no data even when ReturnData is set, for
            // example when the cached permission has no attributes.
            if (query.ReturnData && query.ProjectedFields.Count() > 0)
            {

                var data = collection.Find(filter).Project(projection)
                    .Sort(sort)
                    .Skip(query.PageSize * (query.PageNumber - 1))
                    .Limit(query.PageSize)
                    .ToList();
                var entityType = AssemblyLoaderService.GetType(query.EntityMeta.FullName);
                response.Data = data.Select(item => BsonSerializer.Deserialize(item, entityType)).ToList();
            }

            response.Success = true;
            return response;
        }

        /// <summary>
        /// A column is allowed when any of its permission entries is among the given roles. A
        /// requested field is kept, in request order, only if an allowed column has exactly the
        /// same name (case-sensitive). A null request yields an empty list.
        /// </summary>
        private List<string> InjectColumnLevelSecurity(GenericMongoQuery query, List<string> roles)
        {
            var entityPermission = RedisCacheStorage.Get<EntityColumnPermisssion>(query.TypeName)
                .GetAwaiter()
                .GetResult();

            // With no attribute list on the cached permission, every column is withheld.
            if (entityPermission.Attributes == null)
            {
                return new List<string>();
            }

            var permittedFields = entityPermission.Attributes
                .Where(a => a.Permissions != null && a.Permissions.Any(p => roles.Contains(p)))
                .ToList();
            return (query.ProjectedFields ?? new List<string>()).Where(f => permittedFields.Any(p => p.ColumnName == f)).ToList();
        }

        /// <summary>
        /// Builds a JSON inclusion projection; for example, fields ItemId and Name give
        /// {"_id":"1","Name":"1"}. Names match the entity metadata case-insensitively. First throws
        /// if a field has no metadata, and a field listed twice makes Dictionary.Add throw.
        /// </summary>
        private string BuildProjection(GenericMongoQuery query)
        {
            var projections = new Dictionary<string, string>();
            foreach (var queryProjectedField in query.ProjectedFields)
            {
                var projectedField = query.EntityMeta.AttributeMetas.First(p => p.Name.ToLower() == queryProjectedField.ToLower());
                projections.Add(projectedField.Name.ToLower() == "itemid" ? "_id" : projectedField.Name, "1");
            }

            return JsonConvert.SerializeObject(projections);
        }
    }
}
