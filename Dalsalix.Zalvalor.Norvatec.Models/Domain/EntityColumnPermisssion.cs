/*
 * MongoDB document shapes that pair an entity name with entity-level permission strings and
 * per-column permission entries, ignoring stored fields they don't declare.
 */
using MongoDB.Bson.Serialization.Attributes;

namespace Dalsalix.Zalvalor.Norvatec.Models.Domain
{
    [BsonIgnoreExtraElements]
    public class EntityColumnPermisssion
    {
        /// <summary>
        /// ItemId is stored as the document's _id.
        /// </summary>
        [BsonId]
        public string ItemId { get; set; }
        public string EntityName { get; set; }
        public string[] Permissions { get; set; }
        public EntityPermissionAttribute[] Attributes { get; set; }
    }

    public class EntityPermissionAttribute
    {
        public string ColumnName { get; set; }
        public string[] Permissions { get; set; }
    }
}
