/*
 * Provides row-level security injection that reads each entity's default permission settings from
 * an entity cache keyed by entity name, while the repository and role interpreter go unchanged to
 * the base class.
 */
using Dalsalix.Zalvalor.EntityCache.Contracts;
using Dalsalix.Zalvalor.Norvatec.Models.Domain;
using Dalsalix.Zalvalor.Infrastructure.Repository.Contracts;
using Dalsalix.Zalvalor.Security.Injection.RowlevelSecurity;

namespace Dalsalix.Zalvalor.Security.Injection.Inmemory
{
    public class RowlevelSecurityInjectionInmemory : RowlevelSecurityInjection
    {
        public RowlevelSecurityInjectionInmemory
        (
            IRepository repository,
            RoleInterpretor roleInterpretor,
            IEntityCache entityCache
        )
            : base(repository, roleInterpretor)
        {
            // GetSettings reads every lookup through this cache.
            EntityCache = entityCache;
        }

        public override EntityDefaultPermissionSettings GetSettings(string entityName)
        {
            // Waits synchronously on the cache lookup through Result, blocking the caller until it
            // completes.
            return EntityCache.Get<EntityDefaultPermissionSettings>(entityName, "").Result;
        }
    }
}
