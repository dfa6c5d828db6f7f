/*
 * MongoDB document that adds an entity name to EntityBase's members and drops stored fields it
 * doesn't declare.
 */
using MongoDB.Bson.Serialization.Attributes;
using Dalsalix.Zalvalor.GraphQL.Entity;

namespace Dalsalix.Zalvalor.Norvatec.Models.Domain
{
    [BsonIgnoreExtraElements]
    public class EntityDefaultPermissionSettings : EntityBase
    {
        public string EntityName { get; set; }
    }
}
