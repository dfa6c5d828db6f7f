using Dalsalix.Zalvalor.GraphQL.Entity;

namespace Dalsalix.Zalvalor.DataDefination.Core.PrimaryEntities.PlatformDataService
{
    /// <summary>
    /// The permissions a record had before a permission change; ItemId is the record's own id.
    /// </summary>
    public class EntitySecurityPermissionsArchive : EntityBase
    {
        public string Id { get; set; }
        public string EntityName { get; set; }
        public string ReferenceId { get; set; }
    }
}
