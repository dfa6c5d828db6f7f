/*
 * Runs a paged MongoDB aggregation for a bus query. The query's filter JSON is deserialized and
 * narrowed by a row-level security filter, built from the caller's auth data and the cached role
 * list. The result then feeds a match-and-group pipeline with an optional sort. Validate delegates
 * to the injected validator. Handle builds the pipeline, optionally counts the groups, then adds
 * paging and converts each result document to a plain object.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using Dalsalix.Zalvalor.Bus.Contracts.Query;
using Dalsalix.Zalvalor.Bus.ServiceBus;
using Dalsalix.Zalvalor.Bus.ServiceBus.Query;
using Dalsalix.Zalvalor.Norvatec.Common;
using Dalsalix.Zalvalor.Norvatec.RedisCacheStorage;
using Dalsalix.Zalvalor.Infrastructure.Repository;
using Dalsalix.Zalvalor.Norvatec.Queries;
using Dalsalix.Zalvalor.Validator.Contract;

namespace Dalsalix.Zalvalor.Norvatec.QueryHandlers
{
    /// <seealso cref="Dalsalix.Zalvalor.Bus.ServiceBus.Query.ZalvalorQueryHandlerAsync" />
    /// <seealso cref="MongoRepository" />
    public class AggregateQueryHandler :
        ZalvalorQueryHandlerAsync<object, AggregateQuery>
    {
        public AggregateQueryHandler(MongoRepository repository, Security.Claims.ISecurityDataProvider securityDataProvider,
            IZalvalorValidator<AggregateQuery> zalvalorValidator, IRedisCacheStorage redisCacheStorage)
        {
            Repository = repository;
            SecurityDataProvider = securityDataProvider;
            ZalvalorValidator = zalvalorValidator;
            RedisCacheStorage = redisCacheStorage;
        }

        public MongoRepository Repository { get; set; }
        public Security.Claims.ISecurityDataProvider SecurityDataProvider { get; set; }
        public IZalvalorValidator<AggregateQuery> ZalvalorValidator { get; set; }
        public IRedisCacheStorage RedisCacheStorage { get; set; }


        /// <summary>
        /// Validates the specified query.
        /// </summary>
        /// <param name="query">The query.</param>
        /// <returns></returns>
        public override Task<ZalvalorValidationResult> Validate(AggregateQuery query)
        {
            return Task.FromResult(ZalvalorValidator.PerformValidation(query));
        }

        /// <summary>
        /// Handles the specified query.
        /// </summary>
        /// <param name="query">The query.</param>
        /// <returns></returns>
        public override Task<QueryResponse<object>> Handle(AggregateQuery query)
        {
            var response = new QueryResponse<object>();
            FilterDefinition<BsonDocument> filter = BsonSerializer.Deserialize<BsonDocument>(query.Filter);

            // Blocks on the cache call so the role list is ready before the security filter is
            // built; Handle otherwise runs synchronously and wraps its result in a completed task.
            var allRoles = RedisCacheStorage.GetAllRoles()
                .GetAwaiter()
                .GetResult();

            filter = filter.InjectRowLevelSecurityFilter(NorvatecActionEnum.Read, SecurityDataProvider.GetAuthData(), allRoles);

            // Turns the one-based page number into an offset: PageSize 10 with PageNumber 3 gives
            // 20, and PageNumber 1 gives 0.
            var skipValue = query.PageSize * (query.PageNumber - 1);

            // Grouping runs after the security match, so each group only aggregates rows the
            // caller may read.
            var aggPipe = Repository.GetCollection<BsonDocument>(query.EntityName)
                .Aggregate()
                .Match(filter)
                .Group(BsonDocument.Parse(query.Group));

            if (!string.IsNullOrEmpty(query.Sort))
            {
                aggPipe = aggPipe.Sort(BsonDocument.Parse(query.Sort));
            }

            // The pipeline runs here before Skip and Limit are added, so this counts every group,
            // not one page; the data below comes from a second run.
            if (query.ReturnCount)
            {
                response.TotalCount = aggPipe.ToList().Count;
            }

            aggPipe = aggPipe
                .Skip(skipValue)
                .Limit(query.PageSize);

            if (query.ReturnData)
            {
                // Each grouped document becomes a plain object, so the response can carry any
                // group shape.
                var data = aggPipe.ToList().Select(item => BsonSerializer.Deserialize<object>(item)).ToList();
                response.Data = data;
            }

            response.Success = true;
            return Task.FromResult(response);
        }
    }
}
