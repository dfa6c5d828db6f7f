using Dalsalix.Zalvalor.GraphQL.Entity;
using Dalsalix.Zalvalor.GraphQL.TagValidator;
using FluentValidation.Results;

namespace Library.TagValidators
{
    /// <summary>
    /// Registered for the tag "Featured": a featured record must be linked, with that tag, from
    /// the tenant's main showcase.
    /// </summary>
    public class FeaturedTagValidator : ITagSpecificValidator<EntityBase>
    {
        private readonly IValidationRepository _validationRepository;

        public FeaturedTagValidator(IValidationRepository validationRepository)
        {
            _validationRepository = validationRepository;
        }

        public override ValidationResult IsSatisfiedby(EntityBase entity)
        {
            if (_validationRepository.IsConnectionWithTagsExists("Showcase", "main", entity.GetType().Name, entity.ItemId, new[] { "Featured" }))
            {
                return new ValidationResult();
            }
            return new ValidationResult(new[] { new ValidationFailure("Tags", "A featured record must be linked from the main showcase") });
        }
    }
}
