using Dalsalix.Zalvalor.GraphQL.Entity;
using Newtonsoft.Json;

namespace Dalsalix.Zalvalor.DataDefination.Core.PrimaryEntities.PlatformDataService
{
    /// <summary>
    /// The permissions a record had before a permission change. Each archive is stored under the
    /// new Id it is given, and the archived record's own id is kept beside it.
    /// </summary>
    public class EntitySecurityPermissionsArchive : EntityBase
    {
        public string ArchivedItemId { get; set; }
        public string EntityName { get; set; }
        public string ReferenceId { get; set; }

        [JsonProperty("Id")]
        private string Id
        {
            set
            {
                ArchivedItemId = ItemId;
                ItemId = value;
            }
        }
    }
}
