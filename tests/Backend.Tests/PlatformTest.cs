/*
 * Base class for the backend tests. A static constructor reads the app settings from the test
 * output folder, starts a StandInServer loaded from seed.json on the MongoDB port, and builds one
 * shared service provider. Each test instance then points the service locator at that provider,
 * resets the server and flushes Redis. Unless told otherwise, it also boots the cached read and
 * write models. Helpers let tests act as a user with given roles, reach services and raw
 * collections, and build books and queries. Test parallelization is turned off because every test
 * shares this one server, Redis and provider.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommonServiceLocator;
using Dalsalix.Zalvalor.Bus.Contracts;
using Dalsalix.Zalvalor.Bus.Contracts.Query;
using Dalsalix.Zalvalor.GraphQL.Entity;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.Norvatec.AssemblyServices;
using Dalsalix.Zalvalor.Norvatec.Client.Abstraction;
using Dalsalix.Zalvalor.Norvatec.Client.Extension;
using Dalsalix.Zalvalor.Norvatec.Commands;
using Dalsalix.Zalvalor.Norvatec.Queries;
using Dalsalix.Zalvalor.Security.Impersonation.Contracts;
using Dalsalix.Zalvalor.Security.Models;
using Dalsalix.Zalvalor.Validator.Contract;
using Dalsalix.Zalvalor.ZalvalorConfig.Provider;
using MetaDataContracts;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoStandIn;
using Newtonsoft.Json.Linq;
using StackExchange.Redis;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Backend.Tests
{
    /// <summary>
    /// Each test starts from the seed: the MongoDB stand-in is reloaded, Redis is emptied and the
    /// caches are booted through the bus, as a host would.
    /// </summary>
    public abstract class PlatformTest
    {
        /// <summary>
        /// Tenant ids double as MongoDB database names, as Collection shows, and TenantA is the
        /// default everywhere.
        /// </summary>
        public const string TenantA = "11111111-1111-1111-1111-111111111111", TenantB = "22222222-2222-2222-2222-222222222222";
        /// <summary>
        /// Act parses these user ids as Guids, and User is the default caller.
        /// </summary>
        public const string Owner = "aaaaaaaa-0000-0000-0000-000000000001", User = "aaaaaaaa-0000-0000-0000-000000000009";
        public const string BookType = "Library.Entities.Book";
        /// <summary>
        /// Built once by the static constructor and shared by every test in the run.
        /// </summary>
        protected static readonly IServiceProvider Provider;
        private static readonly StandInServer Server;
        private static readonly AppSettings Settings;

        /// <summary>
        /// Runs once before the first test. The working directory is set first so that the file
        /// based config provider and seed.json are found in the output folder.
        /// </summary>
        static PlatformTest()
        {
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            Settings = new FileBasedZalvalorConfigProvider().GetAppConfig().AppSettings;
            Server = new StandInServer("seed.json");
            // Only the port of the configured connection string is used, so platform code and
            // Collection reach this server without a config change.
            Server.Start(new MongoUrl(Settings.GetValue("MongoConnectionString")).Server.Port);
            var services = new ServiceCollection();
            services.AddPlatformDataService();
            Provider = services.BuildServiceProvider();
        }

        /// <summary>
        /// Passing false leaves the caches unbooted, so the test can call Boot itself.
        /// </summary>
        protected PlatformTest(bool boot = true)
        {
            ServiceLocator.SetLocatorProvider(() => new ServiceProviderServiceLocator(Provider));
            // Brings the data back to the seed, so one test's writes never reach the next.
            Server.Reset();
            // allowAdmin=true is added because FlushDatabase is an admin command. Single throws
            // unless exactly one server is configured.
            using (var redis = ConnectionMultiplexer.Connect(Settings.GetValue("RedisConnectionString") + ",allowAdmin=true"))
            {
                redis.GetServers().Single().FlushDatabase();
            }
            if (boot)
            {
                // Blocks because constructors can't await; a failing boot surfaces as an
                // AggregateException.
                Boot().Wait();
            }
        }

        /// <summary>
        /// Yields null for an unregistered type rather than throwing.
        /// </summary>
        protected static T Get<T>() => Provider.GetService<T>();

        protected static IPDSClient Client => Get<IPDSClient>();

        /// <summary>
        /// Read model caches are booted before write model ones, each Send awaited in turn.
        /// </summary>
        protected static async Task Boot()
        {
            await Get<IZalvalorBus>().Send(new BootCachedDataCommand { ModelType = ModelTypeEnum.ReadModel });
            await Get<IZalvalorBus>().Send(new BootCachedDataCommand { ModelType = ModelTypeEnum.WriteModel });
        }

        /// <summary>
        /// Dispose the result, usually through using, to end the impersonation. Roles are comma
        /// separated with empty entries dropped, so "" gives none. A session id also sets
        /// HasDynamicRole.
        /// </summary>
        protected static IDisposable Act(string roles, string user = User, string tenant = TenantA, string session = null)
        {
            return Get<IImpersonateHelper>().ImpersonateBy(new AuthData(Guid.Parse(tenant), Guid.Parse(user))
            {
                Roles = roles.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList(),
                SessionId = session,
                HasDynamicRole = session != null
            });
        }

        /// <summary>
        /// Reads the tenant's database directly through a new client, outside the platform's
        /// checks, so tests can see what was really stored.
        /// </summary>
        protected static IMongoCollection<BsonDocument> Collection(string name, string tenant = TenantA)
        {
            return new MongoClient(Settings.GetValue("MongoConnectionString")).GetDatabase(tenant).GetCollection<BsonDocument>(name);
        }

        /// <summary>
        /// Returns null when absent and throws if more than one document matches.
        /// </summary>
        protected static BsonDocument Book(string id) => Collection("Books").Find(new BsonDocument("_id", id)).SingleOrDefault();

        /// <summary>
        /// The Book type is only known by name, so an anonymous object is turned into JSON and then
        /// into that loaded type. No tags gives an empty Tags array.
        /// </summary>
        protected static EntityBase NewBook(string id, params string[] tags)
        {
            return (EntityBase)JObject.FromObject(new { ItemId = id, Title = "New", Pages = 10, Authors = new[] { "Eva Moe" }, Tags = tags })
                .ToObject(Get<IAssemblyLoaderService>().GetType(BookType));
        }

        /// <summary>
        /// Sorting by Pages ascending keeps the result order fixed. Single throws if the Book
        /// metadata entry is missing or duplicated.
        /// </summary>
        protected static GenericMongoQuery BookQuery(params string[] fields)
        {
            return new GenericMongoQuery
            {
                TypeName = "Book", TypeFullName = BookType, ProjectedFields = fields.ToList(), Sort = "{\"Pages\":1}",
                EntityMeta = Get<IEntityMetaDataProvider>().Get(true).Single(m => m.FullName == BookType)
            };
        }

        /// <summary>
        /// Assumes Data holds EntityBase items and keeps their query order.
        /// </summary>
        protected static List<string> Ids(QueryResponse<object> response) => ((IEnumerable<object>)response.Data).Cast<EntityBase>().Select(b => b.ItemId).ToList();

        protected static List<string> Errors(ZalvalorValidationResult result) => result.Errors.Select(e => e.ErrorMessage).ToList();
    }
}
