/*
 * Checks a GenericQuery before it runs. Projected fields are required unless only a count is asked
 * for, and every projected field must be readable for the type. The caller must also hold a role
 * listed in the type's entity permissions, and paging must start at page 1 with at most 100 rows.
 * The two permission checks are async rules that read per-type entries keyed by TypeName from the
 * entity cache and the Redis cache storage. They compare those entries with the current user's
 * roles from the security data provider.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dalsalix.Zalvalor.EntityCache.Contracts;
using Dalsalix.Zalvalor.Infrastructure.Repository.Contracts;
using Dalsalix.Zalvalor.Norvatec.Models.Domain;
using Dalsalix.Zalvalor.Norvatec.RedisCacheStorage;
using Dalsalix.Zalvalor.Security.Claims;
using FluentValidation;
using Dalsalix.Zalvalor.Validator.Contract;
using Dalsalix.Zalvalor.Validator.Utility;

namespace Validators.Queries
{
    public class GenericQueryValidator : AbstractValidator<Dalsalix.Zalvalor.Norvatec.Queries.GenericQuery>, IZalvalorValidator<Dalsalix.Zalvalor.Norvatec.Queries.GenericQuery>
    {
        public IEntityCache EntityCache { get; set; }
        public IRepository Repository { get; set; }
        public IRedisCacheStorage RedisCacheStorage { get; set; }
        public ISecurityDataProvider SecurityDataProvider { get; set; }

        public GenericQueryValidator(ISecurityDataProvider securityDataProvider, IRedisCacheStorage redisCacheStorage, IRepository repository, IEntityCache entityCache)
        {
            SecurityDataProvider = securityDataProvider;
            RedisCacheStorage = redisCacheStorage;
            Repository = repository;
            EntityCache = entityCache;

            // A count-only query needs no projection, so this rule is skipped when ReturnCount is
            // true.
            RuleFor(p => p.ProjectedFields)
                .NotEmpty()
                .When(p => !p.ReturnCount);

            RuleFor(p => p)
                .MustAsync(HasPermissionToSelect)
                .WithMessage("Failed to qualify UserReadableDatas");

            RuleFor(p => p)
                .MustAsync(HasEntityPermissionToSelect)
                .WithMessage("Failed to qualify EntityPermissions");

            RuleFor(p => p.PageNumber)
                .NotEmpty()
                .GreaterThan(0);

            RuleFor(p => p.PageSize)
                .NotEmpty()
                .LessThanOrEqualTo(100)
                .WithMessage("PageSize should not be greater than 100");
        }

        private async Task<bool> HasPermissionToSelect(Dalsalix.Zalvalor.Norvatec.Queries.GenericQuery query, CancellationToken cancellationToken)
        {
            var readableData = await EntityCache.Get<UserReadableData>(query.TypeName, "");
            // With no readable-field entry for the type, nothing may be selected, so the rule
            // fails.
            if (readableData == null)
            {
                return false;
            }
            
            var allowedFields = readableData.UserReadableFields.ToList();
            // ItemId is always selectable. For example, readable fields Name, Age become Name,
            // Age, ItemId, so projecting Name and ItemId passes while projecting Salary fails.
            allowedFields.Add("ItemId");
            readableData.UserReadableFields = allowedFields.ToArray();

            // A null projection is treated as empty and passes; otherwise any field left after
            // removing the readable ones fails the rule.
            return !(query.ProjectedFields ?? new List<string>()).Except(readableData.UserReadableFields).Any();
        }

        private async Task<bool> HasEntityPermissionToSelect(Dalsalix.Zalvalor.Norvatec.Queries.GenericQuery query, CancellationToken cancellationToken)
        {
            var entityPermission = await RedisCacheStorage.Get<EntityColumnPermisssion>(query.TypeName, "");
            var claims = SecurityDataProvider.GetAuthData().Roles;
           
            if (entityPermission == null || entityPermission.Permissions == null)
            {
                return false;
            }

            List<string> permissions = entityPermission.Permissions.ToList();
            // Passes when at least one permission string equals one of the user's roles.
            return permissions.Any(p => claims.Contains(p));
        }

        public ZalvalorValidationResult PerformValidation(Dalsalix.Zalvalor.Norvatec.Queries.GenericQuery query)
        {
            return Validate(query).ToZalvalorValidationResult();
        }
    }
}
