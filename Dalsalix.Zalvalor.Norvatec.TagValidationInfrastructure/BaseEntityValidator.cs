/*
 * Validates an EntityBase for insert or update in two stages. FluentValidation rules run first,
 * and the tag-specific validators behind ITagBasedValidationEngine run only when that stage
 * passes. TagValidator checks every tag on each call, while the caller picks either the Insert or
 * the Update rule set for that call. IsSatisfiedby stores the entity name in a field before
 * validating, because the rule predicates read it to query the repository, so no call can rely on
 * a name left by an earlier one.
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
    public class BaseEntityValidator: AbstractValidator<EntityBase>, IBaseEntityValidator
    {
        public readonly List<string> TagsValidationErrors;
        private readonly IValidationRepository _validationRepository;
        private readonly ISecurityContextProvider _securityContextProvider;
        private readonly ITagBasedValidationEngine _tagBasedValidationEngine;
        public TagValidator TagValidator { get; set; }
        /// <summary>
        /// IsSatisfiedby sets this on each call, and NotExist and ValidateItemIdForUpdate read it
        /// during Validate; it stays empty until the first call.
        /// </summary>
        private string _entityName = string.Empty;

        public BaseEntityValidator(TagValidator tagValidator, IValidationRepository validationRepository, ITagBasedValidationEngine tagBasedValidationEngine, ISecurityContextProvider securityContextProvider)
        {
            TagValidator = tagValidator;
            _securityContextProvider = securityContextProvider;
            TagsValidationErrors = new List<string>();
            _validationRepository = validationRepository;
            _tagBasedValidationEngine = tagBasedValidationEngine;

            RuleForEach(u => u.Tags).SetValidator(TagValidator);
            RuleSet("Insert", MakeRuleforInsert);
            RuleSet("Update", MakeRuleforUpdate);
        }

        public ValidationResult IsSatisfiedby(EntityBase entity, string entityName, bool forInsert)
        {
            _entityName = entityName;

            // The insert and update rules stand in rule sets made once in the constructor; each
            // call runs the set it asks for beside the tag rules, which belong to no set.
            var errorresult = this.Validate(entity, options => options.IncludeRuleSets(forInsert ? "Insert" : "Update").IncludeRulesNotInRuleSet());
            // A failure here is returned as is, so tag-based errors appear only once the tags and
            // the chosen rule set pass.
            if (!errorresult.IsValid)
            {
                return errorresult;
            }
            return _tagBasedValidationEngine.ValidateByTags(entity);
        }

        private void MakeRuleforInsert()
        {
            RuleFor(u => u.Language).Cascade(CascadeMode.StopOnFirstFailure).NotNull().NotEmpty().WithMessage("Language field should not be empty");
            RuleFor(u => u.ItemId).Cascade(CascadeMode.StopOnFirstFailure).Must(NotExist).WithMessage("Item Id already exists");
        }


        private void MakeRuleforUpdate()
        {
            RuleFor(u => u.ItemId).Cascade(CascadeMode.StopOnFirstFailure).Must(ValidateItemIdForUpdate).WithMessage("Item doesn't exist or you don't have enough permission");
        }

        /// <summary>
        /// A null or empty ItemId passes this rule. Otherwise the current user's id and
        /// de-duplicated roles decide whether the item exists and may be updated.
        /// </summary>
        private bool ValidateItemIdForUpdate(EntityBase entity, string arg)
        {

            if (string.IsNullOrEmpty(entity.ItemId))
            {
                return true;
            }

            var currentUser = _securityContextProvider.GetSecurityContext();
            return _validationRepository.EntityExistsWithUpdatePermission(_entityName, entity.ItemId, currentUser.UserId, currentUser.Roles.Distinct().ToArray());
        }



        /// <summary>
        /// Passes when the repository finds no item with this id under the entity name stored for
        /// the current call.
        /// </summary>
        private bool NotExist(string arg)
        {
            return _validationRepository.GetItemById(arg, _entityName) == null;
        }



    }
}
