/*
 * Adapts the Contracts IRepository, injected as mongodbDataContextProvider, to the Infrastructure
 * IRepository interface as a read-only view. Both GetItems overloads pass straight through to the
 * injected repository and return its IQueryable unchanged. Every save, update and delete method,
 * the async reads and ExecuteCommand throw NotSupportedException, and Initialize does nothing.
 * GetItem goes through the private GetCollection, which also throws NotSupportedException, so
 * GetItem fails the same way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Driver;
using Dalsalix.Zalvalor.Infrastructure.Repository.Contracts;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.Norvatec.Client.Extension
{
    
    public class Repository : Dalsalix.Zalvalor.Infrastructure.IRepository
    {
        /// <summary>
        /// This is the only dependency. The extension class maps this interface to MongoRepository,
        /// so reads made here end up there.
        /// </summary>
        private readonly IRepository mongodbDataContextProvider;

        public Repository(IRepository mongodbDataContextProvider)
        {
            this.mongodbDataContextProvider = mongodbDataContextProvider;
        }

        /// <summary>
        /// The value is only stored; no member of this class reads it.
        /// </summary>
        public string DatabaseName { get; set; }
        public void Delete<T>(Expression<Func<T, bool>> dataFilters)
        {
            throw new NotSupportedException();
        }

        public void Delete<T>(Expression<Func<T, bool>> dataFilters, string collectionName)
        {
            throw new NotSupportedException();
        }

        public Task DeleteAsync<T>(Expression<Func<T, bool>> dataFilters)
        {
            throw new NotSupportedException();
        }

        public Task DeleteAsync<T>(Expression<Func<T, bool>> dataFilters, string collectionName)
        {
            throw new NotSupportedException();
        }

        public string ExecuteCommand(string query)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The filter is never applied, because GetCollection&lt;T&gt;() throws
        /// NotSupportedException before Find runs. Single-item reads have to go through
        /// GetItems(filter) instead.
        /// </summary>
        public T GetItem<T>(Expression<Func<T, bool>> dataFilters)
        {
            return GetCollection<T>().Find(dataFilters).SingleOrDefault();
        }

        public Task<T> GetItemAsync<T>(Expression<Func<T, bool>> dataFilters)
        {
            throw new NotSupportedException();
        }

        public Task<T> GetItemAsync<T>(string tenantId, Expression<Func<T, bool>> dataFilters)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// No extra filtering or tenant handling is added here. The expression reaches the injected
        /// repository as it is, and because an IQueryable comes back, the query may only run once
        /// the caller enumerates it.
        /// </summary>
        public IQueryable<T> GetItems<T>(Expression<Func<T, bool>> dataFilters)
        {
            return mongodbDataContextProvider.GetItems(dataFilters);
        }

        public IQueryable<T> GetItems<T>()
        {
            return mongodbDataContextProvider.GetItems<T>();
        }

        /// <summary>
        /// The body is empty, and GetItems works whether or not this is called.
        /// </summary>
        public void Initialize()
        {
            /*no-op*/
        }

        public void Save<T>(T data, string collectionName = "")
        {
            throw new NotSupportedException();
        }

        public void Save<T>(List<T> datas)
        {
            throw new NotSupportedException();
        }

        public Task SaveAsync<T>(string tenantId, T data)
        {
            throw new NotSupportedException();
        }

        public Task SaveAsync<T>(T data, string collectionName = "")
        {
            throw new NotSupportedException();
        }

        public Task SaveAsync<T>(string tenantId, List<T> datas)
        {
            throw new NotSupportedException();
        }

        public Task SaveAsync<T>(List<T> datas)
        {
            throw new NotSupportedException();
        }

        public void Update<T>(Expression<Func<T, bool>> dataFilters, T data)
        {
            throw new NotSupportedException();
        }

        public Task UpdateAsync<T>(Expression<Func<T, bool>> dataFilters, T data)
        {
            throw new NotSupportedException();
        }

        public Task UpdateAsync<T>(Expression<Func<T, bool>> dataFilters, string tenantId, T data)
        {
            throw new NotSupportedException();
        }

        public Task UpdateAsync<T>(Expression<Func<T, bool>> dataFilters, IDictionary<string, object> updates)
        {
            throw new NotSupportedException();
        }

        public Task UpdateAsync<T>(Expression<Func<T, bool>> dataFilters, string tenantId, IDictionary<string, object> updates)
        {
            throw new NotSupportedException();
        }

        public void UpdateMany<T>(Expression<Func<T, bool>> dataFilters, object data, string collectionName = "")
        {
            throw new NotSupportedException();
        }

        public Task UpdateManyAsync<T>(Expression<Func<T, bool>> dataFilters, IDictionary<string, object> updates)
        {
            throw new NotSupportedException();
        }

        public Task UpdateManyAsync<T>(Expression<Func<T, bool>> dataFilters, string tenantId, IDictionary<string, object> updates)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Throws for any T on every call, and GetItem is its only caller.
        /// </summary>
        private IMongoCollection<T> GetCollection<T>()
        {
            throw new NotSupportedException();
        }
    }

}
