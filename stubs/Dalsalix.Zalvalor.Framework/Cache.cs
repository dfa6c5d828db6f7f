// Stand-in for the maker's Redis cache store and entity cache (no published build exists), on the
// real StackExchange.Redis. Values are stored as JSON under keys that carry the current tenant.
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Dalsalix.Zalvalor.CacheStore.Redis;
using Dalsalix.Zalvalor.EntityCache.Contracts;
using Dalsalix.Zalvalor.Infrastructure.Repository.Contracts;
using Dalsalix.Zalvalor.Security.Claims;
using Dalsalix.Zalvalor.ZalvalorConfig.Provider;
using Newtonsoft.Json;
using StackExchange.Redis;

namespace Dalsalix.Zalvalor.CacheStore.Redis
{
    public class RedisStore
    {
        private static readonly ConcurrentDictionary<string, Lazy<ConnectionMultiplexer>> Connections = new ConcurrentDictionary<string, Lazy<ConnectionMultiplexer>>();
        private readonly IDatabase _database;

        public RedisStore(IZalvalorConfigProvider configProvider)
        {
            var configuration = configProvider.GetAppConfig().AppSettings.GetValue("RedisConnectionString");
            _database = Connections.GetOrAdd(configuration, c => new Lazy<ConnectionMultiplexer>(() => ConnectionMultiplexer.Connect(c))).Value.GetDatabase();
        }

        public async Task<T> GetValueAsync<T>(string key)
        {
            var value = await _database.StringGetAsync(key);
            return value.IsNullOrEmpty ? default : JsonConvert.DeserializeObject<T>(value);
        }

        /// <summary>
        /// Adds the value only when the key holds none yet.
        /// </summary>
        public Task AddAsync<T>(string key, T value)
        {
            return _database.StringSetAsync(key, JsonConvert.SerializeObject(value), when: When.NotExists);
        }

        public Task AddOrUpdateAsync<T>(string key, T value)
        {
            return _database.StringSetAsync(key, JsonConvert.SerializeObject(value));
        }
    }
}

namespace Dalsalix.Zalvalor.EntityCache.Contracts
{
    public interface IKeyBuilder
    {
        string Build(string identifier, string collectionName);
    }

    public interface IEntityCache
    {
        Task<T> Get<T>(string identifier, string collectionName);
    }
}

namespace Dalsalix.Zalvalor.EntityCache
{
    public class KeyBuilder : IKeyBuilder
    {
        private readonly ISecurityDataProvider _securityDataProvider;

        public KeyBuilder(ISecurityDataProvider securityDataProvider)
        {
            _securityDataProvider = securityDataProvider;
        }

        public string Build(string identifier, string collectionName)
        {
            return $"{_securityDataProvider.GetTenantId()}:{collectionName}:{identifier}";
        }
    }

    public class EntityCache : IEntityCache
    {
        private readonly RedisStore _cacheStore;
        private readonly IKeyBuilder _keyBuilder;

        public EntityCache(RedisStore cacheStore, IKeyBuilder keyBuilder)
        {
            _cacheStore = cacheStore;
            _keyBuilder = keyBuilder;
        }

        public Task<T> Get<T>(string identifier, string collectionName)
        {
            return _cacheStore.GetValueAsync<T>(_keyBuilder.Build(identifier, CollectionName<T>(collectionName)));
        }

        internal static string CollectionName<T>(string collectionName)
        {
            return string.IsNullOrEmpty(collectionName) ? typeof(T).Name + "s" : collectionName;
        }
    }
}

namespace Dalsalix.Zalvalor.EntityCache.Boot
{
    public interface IEntityCacheBootingAbdSyncService
    {
        Task Boot<T>(string identifierName);
        Task Sync<T>(string identifierName = "EntityName");
    }

    /// <summary>
    /// Caches every record of the current tenant's collection under the value of its identifier
    /// property: boot adds what is missing, sync also replaces what is cached.
    /// </summary>
    public class EntityCacheBootingAbdSyncService : IEntityCacheBootingAbdSyncService
    {
        private readonly IRepository _repository;
        private readonly RedisStore _cacheStore;
        private readonly IKeyBuilder _keyBuilder;

        public EntityCacheBootingAbdSyncService(IRepository repository, RedisStore cacheStore, IKeyBuilder keyBuilder)
        {
            _repository = repository;
            _cacheStore = cacheStore;
            _keyBuilder = keyBuilder;
        }

        public Task Boot<T>(string identifierName) => Store<T>(identifierName, _cacheStore.AddAsync);

        public Task Sync<T>(string identifierName = "EntityName") => Store<T>(identifierName, _cacheStore.AddOrUpdateAsync);

        private async Task Store<T>(string identifierName, Func<string, T, Task> write)
        {
            foreach (var record in _repository.GetItems<T>())
            {
                var identifier = record.GetType().GetProperty(identifierName)?.GetValue(record)?.ToString();
                if (string.IsNullOrEmpty(identifier))
                {
                    throw new Exception(identifierName + " does not exist in existing data");
                }
                await write(_keyBuilder.Build(identifier, EntityCache.CollectionName<T>("")), record);
            }
        }
    }
}
