/*
 * Runs the tag-specific validators registered for an entity's tags and merges all their failures
 * into one ValidationResult. The tenant comes from the current security context, and the provider
 * is asked with an empty entity name, so lookups match on tenant and tag only. Each validator is
 * called either through reflection or through ITagSpecificValidator, depending on its base type.
 */
using System.Linq;
using System.Reflection;
using Dalsalix.Zalvalor.Infrastructure;
using FluentValidation.Results;
using Dalsalix.Zalvalor.GraphQL.Entity;
using Dalsalix.Zalvalor.GraphQL.TagValidator;
using Dalsalix.Zalvalor.Norvatec.TagValidationInfrastructure.Contracts;

namespace Dalsalix.Zalvalor.Norvatec.TagValidationInfrastructure
{
    public class TagBasedValidationEngine : ITagBasedValidationEngine
    {
        private readonly ISecurityContextProvider _securityContextProvider;
        private readonly ITagBasedValidatorProvider _tagBasedValidatorProvider;

        public TagBasedValidationEngine(ISecurityContextProvider securityContextProvider, ITagBasedValidatorProvider tagBasedValidatorProvider)
        {
            _securityContextProvider = securityContextProvider;
            _tagBasedValidatorProvider = tagBasedValidatorProvider;
        }

        public ValidationResult ValidateByTags(EntityBase entity)
        {
            // An entity without tags fails outright with a single failure instead of passing with
            // no validators.
            if(entity.Tags == null || !entity.Tags.Any())
            {
                return new ValidationResult(new []
                {
                    new ValidationFailure("Tag based validation failed!", "Tags array can not be null or empty")
                });
            }

            var validators = _tagBasedValidatorProvider.GetValidators(_securityContextProvider.GetSecurityContext().TenantId, string.Empty, entity.Tags);
            ValidationResult errors = new ValidationResult();

            foreach (var validator in validators)
            {
                ValidationResult r;
                // A validator whose base class is generic is called through a public method found
                // by the name IsSatisfiedby, so renaming that method breaks it at run time.
                if (validator.GetType().BaseType.IsGenericType)
                {
                    r = (ValidationResult)validator.GetType().GetMethod("IsSatisfiedby").Invoke(validator, new object[] { entity});
                    
                }
                else {
                    r = (validator as ITagSpecificValidator).IsSatisfiedby(entity);
                }

                if (r.IsValid) continue;

                foreach (var e in r.Errors)
                {
                    errors.Errors.Add(e);
                }
            }

            return errors;
        }
    }
}
