/*
 * Reads tenant-scoped MongoDB data in three ways: single documents by id or by a named field,
 * tagged parent/child links stored in the "Connection" collection, and update/delete permission
 * checks. Every query method calls Initialize first. Initialize opens the database for the
 * caller's tenant and reopens it when the security provider reports a different tenant.
 * DataContext, DatabaseName and TenantId are shared across calls, so one instance holds one
 * tenant's connection at a time. Results are turned into the requested type with BsonSerializer.
 */
namespace Dalsalix.Zalvalor.Norvatec.TagValidationInfrastructure
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using MongoDB.Bson;
    using MongoDB.Bson.Serialization;
    using MongoDB.Driver;
    using Dalsalix.Zalvalor.GraphQL.Entity;
    using Dalsalix.Zalvalor.GraphQL.TagValidator;
    using Dalsalix.Zalvalor.Infrastructure.Repository.Contracts;
    using Dalsalix.Zalvalor.Security.Claims;

    public class ValidationRepository : IValidationRepository
    {
        public ValidationRepository(IDbConnectionSettingsProvider dbConnectionSettingsProvider, ISecurityDataProvider securityDataProvider)
        {
            this.DbConnectionSettingsProvider = dbConnectionSettingsProvider;
            this.SecurityDataProvider = securityDataProvider;
        }

        public IDbConnectionSettingsProvider DbConnectionSettingsProvider { get; set; }

        public ISecurityDataProvider SecurityDataProvider { get; set; }
        /// <summary>
        /// Stays null until Initialize runs, so queries must go through Initialize before touching
        /// it.
        /// </summary>
        public IMongoDatabase DataContext { get; set; }
        public string DatabaseName { get; set; }
        /// <summary>
        /// Taken from the connection settings rather than from the auth data, and this cached value
        /// is what IsSecurityContextChanged compares against.
        /// </summary>
        public string TenantId { get; set; }

        /// <summary>
        /// Used by GetItemById, GetFullItemById and EntityExistsWithUpdatePermission; the two
        /// delete checks write "_id" literally, so changing this field does not affect them.
        /// </summary>
        public string IdField = "_id";

        public void Initialize()
        {
            // The || chain short-circuits, so on the first call the empty DatabaseName alone
            // triggers a connect and IsSecurityContextChanged is only evaluated once a database
            // name is cached.
            if (string.IsNullOrEmpty(this.DatabaseName) || this.DatabaseName == Guid.Empty.ToString() || this.IsSecurityContextChanged())
            {
                var tenantId = this.SecurityDataProvider.GetAuthData().TenantId;
                var dbSettings =
                    this.DbConnectionSettingsProvider.GetConnectionSettings(tenantId);
                this.DataContext = new MongoClient(dbSettings.ConnectionString).GetDatabase(dbSettings.DatabaseName);
                this.DatabaseName = dbSettings.DatabaseName;
                this.TenantId = dbSettings.TenantId;
            }
        }

        private bool IsSecurityContextChanged()
        {
            var currentSecurityTenantId = this.SecurityDataProvider.GetTenantId();

            // Both ids must be non-empty, and they are compared as parsed GUIDs, so "ABC…" and
            // "abc…" count as equal. A value that is not a GUID, or a null on either side, reaches
            // Guid.Parse, which throws.
            if (currentSecurityTenantId != string.Empty && this.TenantId != string.Empty && Guid.Parse(this.TenantId) != Guid.Parse(currentSecurityTenantId))
            {
                return true;
            }

            return false;
        }

        public EntityBase GetItemById(string itemId, string entityName)
        {
            this.Initialize();
            var filter = Builders<BsonDocument>.Filter.Eq(this.IdField, itemId);
            // SingleOrDefault throws if more than one document matches, which cannot happen on
            // MongoDB's unique _id.
            var item = this.DataContext.GetCollection(entityName).Find(filter).SingleOrDefault();

            if (item == null)
            {
                return null;
            }

            try
            {
                return BsonSerializer.Deserialize<EntityBase>(item);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public object GetFullItemByPropertyName(string itemId, string entityName, Type type, string propertyName)
        {
            this.Initialize();
            // Any field name can be passed; when several documents share the value, FirstOrDefault
            // returns whichever the server yields first.
            var filter = Builders<BsonDocument>.Filter.Eq(propertyName, itemId);
            var item = this.DataContext.GetCollection(entityName).Find(filter).FirstOrDefault();

            if (item == null)
            {
                return null;
            }

            return BsonSerializer.Deserialize(item, type);
        }

        public object GetFullItemById(string itemId, string entityName, Type type)
        {
            this.Initialize();
            var filter = Builders<BsonDocument>.Filter.Eq(this.IdField, itemId);
            var item = this.DataContext.GetCollection(entityName).Find(filter).FirstOrDefault();

            if (item == null)
            {
                return null;
            }

            return BsonSerializer.Deserialize(item, type);
        }

        /// <summary>
        /// Tags uses $in, so a match needs only one shared tag: passing ["a","b"] matches a link
        /// tagged ["b","c"]. An empty tag array matches nothing, so the result is false.
        /// </summary>
        public bool IsConnectionWithTagsExists(string parentEntityName, string parentEntityId, string childEntityName, string childEntityId, string[] tag)
        {
            this.Initialize();
            var builder = Builders<BsonDocument>.Filter;
            var filter = builder.Eq("ParentEntityID", parentEntityId);
            filter = filter & builder.Eq("ParentEntityName", parentEntityName)
                            & builder.Eq("ChildEntityID", childEntityId)
                            & builder.Eq("ChildEntityName", childEntityName)
                            & builder.In("Tags", tag);
            var count = this.DataContext.GetCollection("Connection").Count(filter);
            return count > 0;
        }

        public bool IsConnectionExists(string parentEntityName, string parentEntityId, string childEntityName, string childEntityId)
        {
            this.Initialize();
            var builder = Builders<BsonDocument>.Filter;
            var filter = builder.Eq("ParentEntityID", parentEntityId);
            filter = filter & builder.Eq("ParentEntityName", parentEntityName)
                            & builder.Eq("ChildEntityID", childEntityId)
                            & builder.Eq("ChildEntityName", childEntityName);
            var count = this.DataContext.GetCollection("Connection").Count(filter);
            return count > 0;
        }

        /// <summary>
        /// Unlike IsConnectionWithTagsExists, the child id is left out, so any child of that entity
        /// type with a matching tag counts.
        /// </summary>
        public bool HasAChild(string parentEntityName, string parentEntityId, string childEntityName, string[] tag)
        {
            this.Initialize();
            var builder = Builders<BsonDocument>.Filter;
            var filter = builder.Eq("ParentEntityID", parentEntityId);
            filter = filter & builder.Eq("ParentEntityName", parentEntityName)
                            & builder.Eq("ChildEntityName", childEntityName)
                            & builder.In("Tags", tag);
            var count = this.DataContext.GetCollection("Connection").Count(filter);
            return count > 0;
        }

        /// <summary>
        /// ParentEntityID is not filtered, and the value returned is the Connection document itself
        /// deserialized to type, not the parent entity's own document.
        /// </summary>
        public object GetParent(string childEntityName, string childEntityId, string parentEntityName, string[] tag, Type type)
        {
            this.Initialize();
            var builder = Builders<BsonDocument>.Filter;
            var filter = builder.Eq("ParentEntityName", parentEntityName);
            filter = filter & builder.Eq("ChildEntityID", childEntityId)
                            & builder.Eq("ChildEntityName", childEntityName)
                            & builder.In("Tags", tag);
            // If several parents are linked with a matching tag, only the first one the server
            // returns is used.
            var parent = this.DataContext.GetCollection("Connection").Find(filter).FirstOrDefault();

            if (parent == null)
            {
                return null;
            }

            return BsonSerializer.Deserialize(parent, type);
        }

        /// <summary>
        /// Uses the same filter as GetParent, but counts matches instead of reading one.
        /// </summary>
        public bool HasAParent(string childEntityName, string childEntityId, string parentEntityName, string[] tag)
        {
            this.Initialize();
            var builder = Builders<BsonDocument>.Filter;
            var filter = builder.Eq("ParentEntityName", parentEntityName);
            filter = filter & builder.Eq("ChildEntityID", childEntityId)
                            & builder.Eq("ChildEntityName", childEntityName)
                            & builder.In("Tags", tag);
            var count = this.DataContext.GetCollection("Connection").Count(filter);
            return count > 0;
        }

        /// <summary>
        /// Because this is an iterator, Initialize and the query run only when enumeration starts,
        /// and each new enumeration queries the database again.
        /// </summary>
        public IEnumerable<EntityBase> GetChildren(string parentEntityName, string parentEntityId, string childEntityName, string[] tag, Type type)
        {
            this.Initialize();
            var builder = Builders<BsonDocument>.Filter;
            var filter = builder.Eq("ParentEntityName", parentEntityName);
            filter &= builder.Eq("ParentEntityID", parentEntityId)
                        & builder.Eq("ChildEntityName", childEntityName)
                        & builder.In("Tags", tag);
            var childern = this.DataContext.GetCollection("Connection").Find(filter).ToEnumerable();

            foreach (var child in childern)
            {
                // Each item is a Connection document; the cast throws InvalidCastException when
                // type does not derive from EntityBase.
                yield return (EntityBase)BsonSerializer.Deserialize(child, type);
            }
        }

        /// <summary>
        /// Matches only when the id is equal and either the user id is listed in IdsAllowedToUpdate
        /// or any role appears in RolesAllowedToUpdate. For example, roles ["Admin"] against
        /// ["Admin","Editor"] gives true. With an empty roles array, only the user id can grant
        /// access.
        /// </summary>
        public bool EntityExistsWithUpdatePermission(string entityname, string id, string userId, string[] roles)
        {
            this.Initialize();
            var filter = Builders<BsonDocument>.Filter.Eq(this.IdField, id);
            filter = filter & (Builders<BsonDocument>.Filter.In("IdsAllowedToUpdate", new[] { userId })
                                | Builders<BsonDocument>.Filter.In("RolesAllowedToUpdate", roles));

            return this.DataContext.GetCollection(entityname).Count(filter) > 0;
        }

        public bool EntityExistsWithDeletePermission(string entityname, string id, string userId, string[] roles)
        {
            this.Initialize();
            var filter = Builders<BsonDocument>.Filter.Eq("_id", id);
            filter = filter & (Builders<BsonDocument>.Filter.In("IdsAllowedToDelete", new[] { userId })
                                | Builders<BsonDocument>.Filter.In("RolesAllowedToDelete", roles));
            return this.DataContext.GetCollection(entityname).Count(filter) > 0;
        }

        /// <summary>
        /// Applies the same check as EntityExistsWithDeletePermission, but accepts roles as any
        /// sequence.
        /// </summary>
        public bool IsExistsAndAllowedToDelete(string entityname, string id, string userId, IEnumerable<string> roles)
        {
            this.Initialize();
            var filter = Builders<BsonDocument>.Filter.Eq("_id", id);
            filter = filter & (Builders<BsonDocument>.Filter.In("IdsAllowedToDelete", new[] { userId })
                                | Builders<BsonDocument>.Filter.In("RolesAllowedToDelete", roles));
            return this.DataContext.GetCollection(entityname).Count(filter) > 0;
        }

        public IQueryable<T> GetItems<T>(Expression<Func<T, bool>> dataFilters)
        {
            this.Initialize();
            // The collection name is the type name plus "s", for example Order becomes "Orders"
            // and Category becomes "Categorys". The returned query runs later, when it is
            // enumerated, against the DataContext chosen at this call.
            return this.DataContext.GetCollection<T>(typeof(T).Name + "s").AsQueryable().Where(dataFilters);
        }
    }
}
