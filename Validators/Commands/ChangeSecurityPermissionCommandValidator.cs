/*
 * Checks a ChangeSecurityPermissionCommand before it runs. The filter and both entity names must
 * be set, and a reference id is needed only for archiving. The command must also grant some read,
 * update or delete right to at least one role or id. PerformValidation runs the rules and converts
 * the outcome to ZalvalorValidationResult.
 */
using System.Linq;
using FluentValidation;
using Dalsalix.Zalvalor.Norvatec.Commands;
using Dalsalix.Zalvalor.Validator.Contract;
using Dalsalix.Zalvalor.Validator.Utility;

namespace Validators.Commands
{
    public class ChangeSecurityPermissionCommandValidator : AbstractValidator<ChangeSecurityPermissionCommand>, IZalvalorValidator<ChangeSecurityPermissionCommand>
    {
        public ChangeSecurityPermissionCommandValidator()
        {
            RuleFor(p => p.Filter)
                .NotEmpty();

            RuleFor(p => p.EntityName)
                .NotEmpty();

            RuleFor(p => p.EntityFullName)
                .NotEmpty();

            // Enforced only when IsArchiveRequired is true; otherwise an empty ReferenceId passes.
            RuleFor(p => p.ReferenceId)
                .NotEmpty()
                .When(p => p.IsArchiveRequired);

            RuleFor(p => p)
                .Must(AtLeastOneModificationRequired)
                .WithMessage("At least one modification required");
        }

        private bool AtLeastOneModificationRequired(ChangeSecurityPermissionCommand command)
        {
            // True as soon as any one of the six lists has an element; if all six are empty, the
            // rule fails with the message above.
            return command.RolesAllowedToRead.Any() ||
                   command.RolesAllowedToUpdate.Any() ||
                   command.RolesAllowedToDelete.Any() ||
                   command.IdsAllowedToRead.Any() ||
                   command.IdsAllowedToUpdate.Any() ||
                   command.IdsAllowedToDelete.Any();
        }

        public ZalvalorValidationResult PerformValidation(ChangeSecurityPermissionCommand command)
        {
            return Validate(command).ToZalvalorValidationResult();
        }
    }
}
