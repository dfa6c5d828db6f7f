/*
 * Validates a batch of entities for update. Each entity must have a Language, well-formed tags and
 * an ItemId the given user may update, and must then pass its tag-specific validators. None of
 * these rules sits in a rule set, so Validate runs all of them. The security context is fixed at
 * construction, so one instance checks permissions for a single user.
 */
using System.Collections.Generic;
using System.Linq;
using FluentValidation;
using FluentValidation.Results;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.GraphQL.TagValidator;
using Dalsalix.Zalvalor.GraphQL.Entity;
using Dalsalix.Zalvalor.Norvatec.TagValidationInfrastructure.Contracts;

namespace Dalsalix.Zalvalor.Norvatec.TagValidationInfrastructure
{
    public class UpdateWithFilterValidator: AbstractValidator<EntityBase>
    {
        private readonly IValidationRepository _validationRepository;
        private readonly SecurityContext _securityContext;
        private readonly ITagBasedValidationEngine _tagBasedValidationEngine;
        private TagValidator TagValidator { get; set; }

        public UpdateWithFilterValidator(SecurityContext securityContext, IValidationRepository validationRepository, ITagBasedValidationEngine tagBasedValidationEngine, TagValidator tagValidator)
        {
            TagValidator = tagValidator;
            _securityContext = securityContext;
            _validationRepository = validationRepository;
            _tagBasedValidationEngine = tagBasedValidationEngine;

            RuleFor(u => u.Language).Cascade(CascadeMode.StopOnFirstFailure).NotNull().NotEmpty().WithMessage("Language field should not be empty");
            RuleForEach(u => u.Tags).SetValidator(TagValidator);
            RuleFor(u => u.ItemId).Must(HavePreviledgeToUpdate).WithMessage("Current user does not have permission to update the entity");
        }

        /// <summary>
        /// The entity name for the permission check is the entity's runtime type name, and the
        /// ItemId goes to the repository even when it is empty.
        /// </summary>
        private bool HavePreviledgeToUpdate(EntityBase entity, string arg)
        {
            return _validationRepository.EntityExistsWithUpdatePermission(entity.GetType().Name, entity.ItemId, _securityContext.UserId, _securityContext.Roles.ToArray());
        }

        /// <summary>
        /// Stops at the first entity that fails and returns only that entity's errors. An empty
        /// sequence, or a batch in which every entity passes, yields an empty, valid result.
        /// </summary>
        public ValidationResult IsSatisfiedby(IEnumerable<EntityBase> entities)
        {
            foreach (var entity in entities)
            {
                var errorresult = Validate(entity);

                if (!errorresult.IsValid)
                {
                    return errorresult;
                }
                    
                var tagResult = _tagBasedValidationEngine.ValidateByTags(entity);
                if (!tagResult.IsValid)
                {
                    return tagResult;
                }
            }

            return new ValidationResult();
        }
    }
}
