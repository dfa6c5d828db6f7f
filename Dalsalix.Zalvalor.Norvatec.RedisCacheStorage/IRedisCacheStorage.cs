/*
 * Declares cache operations: typed reads by identifier and collection, loading or refreshing
 * repository records keyed by a named property, and listing the caller's roles.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.Norvatec.RedisCacheStorage
{
    public interface IRedisCacheStorage
    {
        Task<T> Get<T>(string identifier, string collectionName = "");

        Task Boot<T>(string identifierName, Expression<Func<T, bool>> dataFilters = null);

        Task<List<string>> GetAllRoles();

        Task Sync<T>(string identifierName, Expression<Func<T, bool>> dataFilters = null);
    }
}
