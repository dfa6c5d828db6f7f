/*
 * Returns an empty ValidationResult, which has no errors and so is valid, for any entity; the
 * registry supplies it for the Debug tag.
 */
using FluentValidation.Results;
using Dalsalix.Zalvalor.GraphQL.Entity;
using Dalsalix.Zalvalor.GraphQL.TagValidator;

namespace Dalsalix.Zalvalor.Norvatec.TagValidationInfrastructure
{
    public class MarkerValidator : ITagSpecificValidator
    {
        public override ValidationResult IsSatisfiedby(EntityBase entity)
        {
            return new ValidationResult();
        }
    }
}
