// Stand-in for the maker's security framework (no published build exists). The identity of a call
// is an AuthData held for the current async flow: a host or a handler sets it with
// IImpersonateHelper.ImpersonateBy, and every provider reads whichever identity is current.
// The initializers, claim setter and token generator are only registered by this project and stay empty.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Dalsalix.Zalvalor.GraphQL.Entity;
using Dalsalix.Zalvalor.Infrastructure.Repository.Contracts;
using Dalsalix.Zalvalor.Norvatec.Models.Domain;
using Dalsalix.Zalvalor.Security.Claims;
using Dalsalix.Zalvalor.Security.Impersonation;
using Dalsalix.Zalvalor.Security.Models;

namespace Dalsalix.Zalvalor.Security.Models
{
    public class AuthData
    {
        public AuthData(Guid tenantId, Guid userId)
        {
            TenantId = tenantId;
            UserId = userId;
            Roles = new List<string>();
        }

        public Guid TenantId { get; set; }
        public Guid UserId { get; set; }
        public List<string> Roles { get; set; }
        public bool HasDynamicRole { get; set; }
        public string SessionId { get; set; }
    }
}

namespace Dalsalix.Zalvalor.Security.Impersonation.Contracts
{
    public interface IImpersonateHelper
    {
        IDisposable ImpersonateBy(AuthData authData);
    }
}

namespace Dalsalix.Zalvalor.Security.Impersonation
{
    public class ImpersonateHelper : Contracts.IImpersonateHelper
    {
        private static readonly AsyncLocal<AuthData> Current = new AsyncLocal<AuthData>();

        internal static AuthData CurrentAuthData => Current.Value;

        /// <summary>
        /// Makes authData the current identity until the returned scope is disposed, which brings
        /// back the identity that was current before.
        /// </summary>
        public IDisposable ImpersonateBy(AuthData authData)
        {
            var previous = Current.Value;
            Current.Value = authData;
            return new Scope(() => Current.Value = previous);
        }

        private class Scope : IDisposable
        {
            private readonly Action _restore;
            public Scope(Action restore) => _restore = restore;
            public void Dispose() => _restore();
        }
    }
}

namespace Dalsalix.Zalvalor.Security.Claims
{
    public interface ISecurityDataProvider
    {
        AuthData GetAuthData();
        string GetTenantId();
    }

    public class SecurityDataProviderFromAuthInfo : ISecurityDataProvider
    {
        public AuthData GetAuthData() => ImpersonateHelper.CurrentAuthData;

        public string GetTenantId() => ImpersonateHelper.CurrentAuthData?.TenantId.ToString() ?? string.Empty;
    }

    public interface ISecurityClaimSetter
    {
    }

    public class SecurityClaimSetterToAuthInfo : ISecurityClaimSetter
    {
    }
}

namespace Dalsalix.Zalvalor.Security.ContextInitializer.Contracts
{
    public interface ISecurityContextInitializer
    {
    }

    public interface IRequestInfoInitializer
    {
    }
}

namespace Dalsalix.Zalvalor.Security.ContextInitializer
{
    public class SecurityContextInitializer : Contracts.ISecurityContextInitializer
    {
    }

    public class RequestInfoInitializer : Contracts.IRequestInfoInitializer
    {
    }
}

namespace Dalsalix.Zalvalor.Security.TokenGenerator
{
    public interface IOauthAccessTokenGenerator
    {
    }

    public class OauthAccessTokenGeneratorUsingSts : IOauthAccessTokenGenerator
    {
    }
}

namespace Dalsalix.Zalvalor.Infrastructure
{
    public class SecurityContext
    {
        public string UserId { get; set; }
        public List<string> Roles { get; set; }
        public string TenantId { get; set; }
    }

    public interface ISecurityContextProvider
    {
        SecurityContext GetSecurityContext();
    }

    public class SecurityContextProvider : ISecurityContextProvider
    {
        public SecurityContext GetSecurityContext()
        {
            var authData = ImpersonateHelper.CurrentAuthData;
            return new SecurityContext { UserId = authData.UserId.ToString(), Roles = authData.Roles, TenantId = authData.TenantId.ToString() };
        }
    }
}

namespace Dalsalix.Zalvalor.Security.Injection.Contract
{
    public interface IDefaultValueInjection
    {
        void Inject(EntityBase entity);
    }

    public interface IRowLevelSecurityInjection
    {
        void Inject(EntityBase entity);
    }
}

namespace Dalsalix.Zalvalor.Security.Injection.DefaultValue
{
    /// <summary>
    /// Fills what the store expects of every record: a new id when none is given, the current
    /// tenant, and the creation and update stamps of the current user.
    /// </summary>
    public class DefaultValueInjection : Contract.IDefaultValueInjection
    {
        private readonly ISecurityDataProvider _securityDataProvider;

        public DefaultValueInjection(ISecurityDataProvider securityDataProvider)
        {
            _securityDataProvider = securityDataProvider;
        }

        public void Inject(EntityBase entity)
        {
            var authData = _securityDataProvider.GetAuthData();
            if (string.IsNullOrEmpty(entity.ItemId))
            {
                entity.ItemId = Guid.NewGuid().ToString();
            }
            entity.TenantId = authData.TenantId.ToString();
            entity.CreateDate = entity.LastUpdateDate = DateTime.UtcNow;
            entity.CreatedBy = entity.LastUpdatedBy = authData.UserId.ToString();
        }
    }
}

namespace Dalsalix.Zalvalor.Security.Injection.RowlevelSecurity
{
    /// <summary>
    /// Registered and handed to the row-level security injection; nothing in this project calls it.
    /// </summary>
    public class RoleInterpretor
    {
    }

    /// <summary>
    /// Gives a record each permission list of its entity's default permission settings that it
    /// does not carry already.
    /// </summary>
    public class RowlevelSecurityInjection : Contract.IRowLevelSecurityInjection
    {
        public IRepository Repository { get; set; }
        public RoleInterpretor RoleInterpretor { get; set; }
        public EntityCache.Contracts.IEntityCache EntityCache { get; set; }

        public RowlevelSecurityInjection(IRepository repository, RoleInterpretor roleInterpretor)
        {
            Repository = repository;
            RoleInterpretor = roleInterpretor;
        }

        public virtual EntityDefaultPermissionSettings GetSettings(string entityName)
        {
            return Repository.GetItems<EntityDefaultPermissionSettings>(p => p.EntityName == entityName).FirstOrDefault();
        }

        public void Inject(EntityBase entity)
        {
            var settings = GetSettings(entity.GetType().Name);
            if (settings == null)
            {
                return;
            }
            entity.IdsAllowedToRead ??= settings.IdsAllowedToRead;
            entity.IdsAllowedToWrite ??= settings.IdsAllowedToWrite;
            entity.IdsAllowedToUpdate ??= settings.IdsAllowedToUpdate;
            entity.IdsAllowedToDelete ??= settings.IdsAllowedToDelete;
            entity.RolesAllowedToRead ??= settings.RolesAllowedToRead;
            entity.RolesAllowedToWrite ??= settings.RolesAllowedToWrite;
            entity.RolesAllowedToUpdate ??= settings.RolesAllowedToUpdate;
            entity.RolesAllowedToDelete ??= settings.RolesAllowedToDelete;
        }
    }
}
