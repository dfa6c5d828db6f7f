// Stand-in for the maker's GraphQL entity assembly (no published build exists): the base entity,
// the connection record and the tenant record, with only the members this project reads or writes.
using System;
using MongoDB.Bson.Serialization.Attributes;

namespace Dalsalix.Zalvalor.GraphQL.Entity
{
    /// <summary>
    /// Base of every stored entity. ItemId is the document id; elements of a derived type are
    /// skipped when a record is read back as EntityBase or as a type that lacks them.
    /// </summary>
    [BsonIgnoreExtraElements(Inherited = true)]
    public class EntityBase
    {
        [BsonId]
        public string ItemId { get; set; }
        public string Language { get; set; }
        public string TenantId { get; set; }
        public string[] Tags { get; set; }
        public DateTime CreateDate { get; set; }
        public string CreatedBy { get; set; }
        public DateTime LastUpdateDate { get; set; }
        public string LastUpdatedBy { get; set; }
        public string[] IdsAllowedToRead { get; set; }
        public string[] IdsAllowedToWrite { get; set; }
        public string[] IdsAllowedToUpdate { get; set; }
        public string[] IdsAllowedToDelete { get; set; }
        public string[] RolesAllowedToRead { get; set; }
        public string[] RolesAllowedToWrite { get; set; }
        public string[] RolesAllowedToUpdate { get; set; }
        public string[] RolesAllowedToDelete { get; set; }
    }

    /// <summary>
    /// A link between a parent and a child entity record.
    /// </summary>
    public class Connection : EntityBase
    {
        public string ParentEntityID { get; set; }
        public string ParentEntityName { get; set; }
        public string ChildEntityID { get; set; }
        public string ChildEntityName { get; set; }
    }

    /// <summary>
    /// A tenant listed in the root database; its TenantId names the tenant's own database.
    /// </summary>
    public class Tenant : EntityBase
    {
    }
}
