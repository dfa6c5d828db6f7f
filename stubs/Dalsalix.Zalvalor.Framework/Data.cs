// Stand-in for the maker's data layer (no published build exists), on the real MongoDB.Driver.
// MongoRepository works in the current tenant's database, ClassicMongoRepository in the root
// database that lists the tenants; a collection is named after its type or entity plus "s".
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Linq.Expressions;
using Dalsalix.Zalvalor.Infrastructure.Repository.Contracts;
using Dalsalix.Zalvalor.Security.Claims;
using Dalsalix.Zalvalor.ZalvalorConfig.Provider;
using MongoDB.Bson;
using MongoDB.Driver;

namespace Dalsalix.Zalvalor.Infrastructure
{
    /// <summary>
    /// The older repository contract; this project implements it but calls none of its members.
    /// </summary>
    public interface IRepository
    {
    }

    public interface ISimpleLogger
    {
    }
}

namespace Dalsalix.Zalvalor.Infrastructure.Repository.Contracts
{
    public interface IRepository
    {
        IQueryable<T> GetItems<T>();
        IQueryable<T> GetItems<T>(Expression<Func<T, bool>> dataFilters);
        void Save<T>(T data, string collectionName = "");
    }

    public class DbConnectionSettings
    {
        public string ConnectionString { get; set; }
        public string DatabaseName { get; set; }
        public string TenantId { get; set; }
    }

    public interface IDbConnectionSettingsProvider
    {
        DbConnectionSettings GetConnectionSettings(Guid tenantId);
    }
}

namespace Dalsalix.Zalvalor.Infrastructure.Repository
{
    /// <summary>
    /// A tenant's data lives in a database named by its tenant id, on the server that the
    /// settings file names.
    /// </summary>
    public class DbConnectionSettingsProvider : IDbConnectionSettingsProvider
    {
        private readonly IZalvalorConfigProvider _configProvider;

        public DbConnectionSettingsProvider(IZalvalorConfigProvider configProvider)
        {
            _configProvider = configProvider;
        }

        public DbConnectionSettings GetConnectionSettings(Guid tenantId)
        {
            return new DbConnectionSettings
            {
                ConnectionString = _configProvider.GetAppConfig().AppSettings.GetValue("MongoConnectionString"),
                DatabaseName = tenantId.ToString(),
                TenantId = tenantId.ToString()
            };
        }
    }

    public class MongoRepository : Contracts.IRepository
    {
        private static readonly ConcurrentDictionary<string, MongoClient> Clients = new ConcurrentDictionary<string, MongoClient>();
        private readonly IDbConnectionSettingsProvider _dbConnectionSettingsProvider;
        private readonly ISecurityDataProvider _securityDataProvider;

        public MongoRepository(IDbConnectionSettingsProvider dbConnectionSettingsProvider, ISecurityDataProvider securityDataProvider)
        {
            _dbConnectionSettingsProvider = dbConnectionSettingsProvider;
            _securityDataProvider = securityDataProvider;
        }

        protected virtual IMongoDatabase GetDatabase()
        {
            var settings = _dbConnectionSettingsProvider.GetConnectionSettings(_securityDataProvider.GetAuthData().TenantId);
            return GetDatabase(settings.ConnectionString, settings.DatabaseName);
        }

        protected static IMongoDatabase GetDatabase(string connectionString, string databaseName)
        {
            return Clients.GetOrAdd(connectionString, c => new MongoClient(c)).GetDatabase(databaseName);
        }

        public IMongoCollection<T> GetCollection<T>(string name)
        {
            return GetDatabase().GetCollection<T>(name + "s");
        }

        public IQueryable<T> GetItems<T>()
        {
            return GetItems<T>(p => true);
        }

        public IQueryable<T> GetItems<T>(Expression<Func<T, bool>> dataFilters)
        {
            return GetCollection<T>(typeof(T).Name).Find(dataFilters).ToList().AsQueryable();
        }

        /// <summary>
        /// Stores the record as its runtime type, so it reads back both as that type and as any
        /// base type without a type discriminator.
        /// </summary>
        public void Save<T>(T data, string collectionName = "")
        {
            var name = string.IsNullOrEmpty(collectionName) ? typeof(T).Name + "s" : collectionName;
            GetDatabase().GetCollection<BsonDocument>(name).InsertOne(data.ToBsonDocument(data.GetType()));
        }
    }

    public class ClassicMongoRepository : MongoRepository
    {
        private readonly IZalvalorConfigProvider _configProvider;

        public ClassicMongoRepository(IDbConnectionSettingsProvider dbConnectionSettingsProvider, ISecurityDataProvider securityDataProvider, IZalvalorConfigProvider configProvider)
            : base(dbConnectionSettingsProvider, securityDataProvider)
        {
            _configProvider = configProvider;
        }

        protected override IMongoDatabase GetDatabase()
        {
            var appSettings = _configProvider.GetAppConfig().AppSettings;
            return GetDatabase(appSettings.GetValue("MongoConnectionString"), appSettings.GetValue("RootDatabaseName"));
        }
    }
}
