/*
 * MongoDB document that lists the user-readable field names for one entity name, keyed by ItemId
 * as _id, ignoring undeclared stored fields.
 */
using MongoDB.Bson.Serialization.Attributes;

namespace Dalsalix.Zalvalor.Norvatec.Models.Domain
{
    [BsonIgnoreExtraElements]
    public class UserReadableData
    {
        [BsonId]
        public string ItemId { get; set; }
        public string EntityName { get; set; }
        public string[] UserReadableFields { get; set; }
    }
}
