/*
 * Stores repository records and role lists in Redis through RedisStore, building each key from an
 * identifier and a collection name with IKeyBuilder. Collection names default to the type name
 * plus "s", so reads and writes for the same type agree when neither passes a name. Boot and Sync
 * walk the repository, use a named property of each record as its identifier, and write with add
 * or add-or-update respectively. GetAllRoles merges the caller's claim roles with session-scoped
 * dynamic roles stored under a raw key.
 */
using Dalsalix.Zalvalor.CacheStore.Redis;
using Dalsalix.Zalvalor.EntityCache.Contracts;
using Dalsalix.Zalvalor.Infrastructure.Repository.Contracts;
using Dalsalix.Zalvalor.Security.Claims;
using Dalsalix.Zalvalor.Security.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.Norvatec.RedisCacheStorage
{
    public class RedisCacheStorage : IRedisCacheStorage
    {
        public IRepository Repository { get; set; }
        public RedisStore CacheStore { get; set; }
        public IKeyBuilder KeyBuilder { get; set; }
        public ISecurityDataProvider SecurityDataProvider { get; set; }

        public RedisCacheStorage(IEntityCache entityCache, IRepository repository, RedisStore cacheStore, IKeyBuilder keyBuilder, ISecurityDataProvider securityDataProvider)
        {
            Repository = repository;
            CacheStore = cacheStore;
            KeyBuilder = keyBuilder;
            SecurityDataProvider = securityDataProvider;
        }
        /// <summary>
        /// An empty or null name becomes the type's short name plus "s": for type Site with "" the
        /// result is "Sites". A non-empty name is returned unchanged.
        /// </summary>
        public string Verify(string collectionName, Type type)
        {
            if (string.IsNullOrEmpty(collectionName))
            {
                collectionName = type.Name + "s";
            }
            return collectionName;
        }
        public Task<T> Get<T>(string identifier, string collectionName = "")
        {
            return CacheStore.GetValueAsync<T>(KeyBuilder.Build(identifier, Verify(collectionName, typeof(T))));
        }
        /// <summary>
        /// Uses the identifier as the full cache key, with no KeyBuilder or collection name
        /// involved.
        /// </summary>
        public Task<T> GetValue<T>(string identifier)
        {
            return CacheStore.GetValueAsync<T>(identifier);
        }

        public async Task<List<string>> GetAllRoles()
        {
            AuthData authData = SecurityDataProvider.GetAuthData();

            // Dynamic roles are only looked up when the auth data flags them and carries a
            // non-blank session id, under the key "DYNA-ROLES-" followed by that id.
            if (authData.HasDynamicRole && !string.IsNullOrWhiteSpace(authData.SessionId))
            {
                string key = "DYNA-ROLES-" + authData.SessionId;
                List<string> dynamicRoles = await this.GetValue<List<string>>(key);
                // A missing or empty dynamic list falls back to the claim roles alone.
                if (dynamicRoles == null || dynamicRoles.Count == 0)
                {
                    return authData.Roles;
                }

                // Claim roles come first and then dynamic roles, with no deduplication, so a role
                // present in both appears twice.
                return authData.Roles.Concat(dynamicRoles).ToList();
            }

            return authData.Roles;
        }

        public Task Set<T>(string identifier, T obj, string collectionName = "")
        {
            return CacheStore.AddAsync(KeyBuilder.Build(identifier, Verify(collectionName, typeof(T))), obj);
        }
        public Task SetOrUpdate<T>(string identifier, T obj, string collectionName = "")
        {
            return CacheStore.AddOrUpdateAsync(KeyBuilder.Build(identifier, Verify(collectionName, typeof(T))), obj);
        }
        /// <summary>
        /// Reads every record, or only those matching dataFilters, and caches each one under the
        /// value of its identifierName property. The first record lacking that property or having a
        /// null or empty value throws, and records written before it stay cached.
        /// </summary>
        public async Task Boot<T>(string identifierName, Expression<Func<T, bool>> dataFilters = null)
        {
            IQueryable<T> records = dataFilters == null ? Repository.GetItems<T>() : Repository.GetItems<T>(dataFilters);


            foreach (T record in records)
            {
                // The property is looked up on the record's runtime type, so a property declared
                // only on a derived type is still found.
                System.Reflection.PropertyInfo propertyInfo = record.GetType().GetProperty(identifierName);
                string identifier = propertyInfo != null ? propertyInfo.GetValue(record, null)?.ToString() : null;
                if (string.IsNullOrEmpty(identifier))
                {
                    throw new Exception(identifierName + " does not exist in existing data");
                }
                // T here is the method's type argument, so the default collection name comes from
                // T and not from the record's runtime type.
                await Set(identifier, record);
            }
        }

        /// <summary>
        /// Follows the same flow and failure rule as Boot but writes with add-or-update instead of
        /// add.
        /// </summary>
        public async Task Sync<T>(string identifierName, Expression<Func<T, bool>> dataFilters = null)
        {
            IQueryable<T> records = dataFilters == null ? Repository.GetItems<T>() : Repository.GetItems<T>(dataFilters);
            foreach (T record in records)
            {
                System.Reflection.PropertyInfo propertyInfo = record.GetType().GetProperty(identifierName);
                string identifier = propertyInfo != null ? propertyInfo.GetValue(record, null)?.ToString() : null;
                if (string.IsNullOrEmpty(identifier))
                {
                    throw new Exception(identifierName + " does not exist in existing data");
                }
                await SetOrUpdate(identifier, record);
            }
        }

    }
}
