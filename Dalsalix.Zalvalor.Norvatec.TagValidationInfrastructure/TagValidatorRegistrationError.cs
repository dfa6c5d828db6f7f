/*
 * Fails every entity it is given, returning one failure that carries ErrorMessage.
 */
using FluentValidation.Results;
using Dalsalix.Zalvalor.GraphQL.Entity;
using Dalsalix.Zalvalor.GraphQL.TagValidator;

namespace Dalsalix.Zalvalor.Norvatec.TagValidationInfrastructure
{
    public class TagValidatorRegistrationError : ITagSpecificValidator
    {
        public string ErrorMessage { get; set; }
        public override ValidationResult IsSatisfiedby(EntityBase entity)
        {
            // The entity is never read, so the engine's merged result fails whenever this
            // validator is returned for a tag.
            return new ValidationResult(new[] { new ValidationFailure("TagRegistertion", ErrorMessage) });
        }

    }
}
