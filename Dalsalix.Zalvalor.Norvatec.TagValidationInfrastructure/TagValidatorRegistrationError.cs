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
            var Error = new ValidationFailure("TagRegistertion", ErrorMessage);
            return new ValidationResult(new[] { Error });
        }

    }
}
