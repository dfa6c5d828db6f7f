/*
 * Rejects a GenericDeleteCommand whose filter, type full name or type name is empty.
 * PerformValidation runs these three rules through FluentValidation's Validate and converts the
 * outcome to a ZalvalorValidationResult for callers of the IZalvalorValidator contract.
 */
using FluentValidation;
using Dalsalix.Zalvalor.Norvatec.Commands;
using Dalsalix.Zalvalor.Validator.Contract;
using Dalsalix.Zalvalor.Validator.Utility;

namespace Validators.Commands
{
    public class GenericDeleteCommandValidator : AbstractValidator<GenericDeleteCommand>, IZalvalorValidator<GenericDeleteCommand>
    {
        public GenericDeleteCommandValidator()
        {
            RuleFor(p => p.Filter)
                .NotEmpty();

            RuleFor(p => p.TypeFullName)
                .NotEmpty();

            RuleFor(p => p.TypeName)
                .NotEmpty();
        }

        public ZalvalorValidationResult PerformValidation(GenericDeleteCommand model)
        {
            return Validate(model).ToZalvalorValidationResult();
        }
    }
}
