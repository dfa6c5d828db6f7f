/*
 * Enforces per-entity write rights. The entity's default permission settings are looked up by
 * name, and the role and id lists for the requested command type are picked. The current user
 * passes if one of their roles or their user id appears in those lists. An entity without settings
 * yields empty lists, so the check always fails for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalsalix.Zalvalor.Infrastructure.Repository.Contracts;
using Dalsalix.Zalvalor.Norvatec.Models.Domain;
using Dalsalix.Zalvalor.Security.Claims;
using FluentValidation;
using Dalsalix.Zalvalor.Validator.Contract;
using Dalsalix.Zalvalor.Validator.Utility;

namespace Validators.Security
{
    public class RowLevelSecurityValidator : AbstractValidator<RowLevelSecurityValidatorModel>, IZalvalorValidator<RowLevelSecurityValidatorModel>
    {
        public IRepository Repository { get; set; }
        public ISecurityDataProvider SecurityDataProvider { get; set; }

        public RowLevelSecurityValidator(IRepository repository, ISecurityDataProvider securityDataProvider)
        {
            Repository = repository;
            SecurityDataProvider = securityDataProvider;
            RuleFor(p => p.EntityName)
                .NotEmpty();

            RuleFor(p => p)
                .Must(MeetRowLevelSecurity)
                .WithMessage("Failed to meet row level security");
        }

        private bool MeetRowLevelSecurity(RowLevelSecurityValidatorModel model)
        {
            var authData = SecurityDataProvider.GetAuthData();

            var (roles, ids) = GetRolesAndIdsByAction(model);

            // Example: update roles admin and user roles admin, editor intersect on admin, so the
            // check passes. Otherwise the user id, converted to a string, must match an entry in
            // the id list.
            if (roles.Intersect(authData.Roles).Any() ||
                ids.Contains(authData.UserId.ToString()))
            {
                return true;
            }

            return false;
        }

        private (List<string> roles, List<string> ids) GetRolesAndIdsByAction(RowLevelSecurityValidatorModel model)
        {
            // The first settings row whose EntityName matches is used; any others for the same
            // entity are ignored.
            var permissionSetting =
                Repository.GetItems<EntityDefaultPermissionSettings>().FirstOrDefault(p => p.EntityName == model.EntityName);
            if (permissionSetting != null)
            {
                switch (model.CommandType)
                {
                    case CommandType.Insert:
                        return (permissionSetting.RolesAllowedToWrite.ToList(), permissionSetting.IdsAllowedToWrite.ToList());
                    case CommandType.Update:
                        return (permissionSetting.RolesAllowedToUpdate.ToList(), permissionSetting.IdsAllowedToUpdate.ToList());
                    case CommandType.Delete:
                        return (permissionSetting.RolesAllowedToDelete.ToList(), permissionSetting.IdsAllowedToDelete.ToList());
                }
            }

            // Reached when no settings exist or the command type matches none of the three cases;
            // the empty lists make MeetRowLevelSecurity return false.
            return (new List<string>(), new List<string>());
        }

        public ZalvalorValidationResult PerformValidation(RowLevelSecurityValidatorModel model)
        {
            return Validate(model).ToZalvalorValidationResult();
        }
    }
}
