/*
 * Maps a tenant's tag names to validator instances. The registry reads validator records from the
 * repository the first time it sees a tenant and keeps them in memory for the life of this object.
 * GetValidators is a lazy iterator that resolves each record's type by name and creates it through
 * the common service locator. It yields validators, or a TagValidatorRegistrationError that ends
 * the sequence.
 */
using Dalsalix.Zalvalor.Infrastructure.Repository.Contracts;
using Dalsalix.Zalvalor.Norvatec.AssemblyServices;
using Dalsalix.Zalvalor.Norvatec.TagValidationInfrastructure.Contracts;
using Dalsalix.Zalvalor.Norvatec.TagValidationInfrastructure.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalsalix.Zalvalor.Norvatec.TagValidationInfrastructure
{
    public class TagValidatorRegistry : ITagValidatorRegistry
    {
        public IRepository Repository { get; set; }
        public IAssemblyLoaderService AssemblyLoaderService { get; set; }
        List<Dalsalix.Zalvalor.Norvatec.TagValidationInfrastructure.Model.TagValidator> _tagValidators = new List<Dalsalix.Zalvalor.Norvatec.TagValidationInfrastructure.Model.TagValidator>();
        public TagValidatorRegistry(IRepository repository, IAssemblyLoaderService assemblyLoaderService)
        {
            Repository = repository;
            AssemblyLoaderService = assemblyLoaderService;
        }
        private List<Dalsalix.Zalvalor.Norvatec.TagValidationInfrastructure.Model.TagValidator> GetTagValidatorsFromDb(string tenantId, string entityName, string tagName)
        {
            // A tenant not yet cached receives every stored record, each stamped with that tenant
            // id before being appended.
            if (_tagValidators.All(p => p.TenantId != tenantId))
            {
                var validators = Repository.GetItems<Dalsalix.Zalvalor.Norvatec.TagValidationInfrastructure.Model.TagValidator>().ToList();
                validators.ForEach(p => p.TenantId = tenantId);
                _tagValidators.AddRange(validators);
            }

            // When an entity name is given, records must also match AppliesToEntity. An empty
            // name, as TagBasedValidationEngine passes, matches on tenant and tag only.
            if (!string.IsNullOrEmpty(entityName))
            {
                return _tagValidators.Where(p => p.TenantId == tenantId && p.TagName == tagName && p.AppliesToEntity==entityName).ToList();
            }

            return _tagValidators.Where(p => p.TenantId == tenantId && p.TagName == tagName).ToList();
        }

        public IEnumerable<object> GetValidators(string tenantId, string entityName, List<string> tagNames)
        {
            foreach (var tagName in tagNames)
            {
                // The Debug tag skips the lookup and always gets a MarkerValidator, which reports
                // no errors.
                if (tagName.Equals("Debug"))
                {
                    yield return new MarkerValidator();
                    continue;
                }

                var validators = GetTagValidatorsFromDb(tenantId, entityName, tagName);

                if (!validators.Any())
                {
                    var message = string.IsNullOrWhiteSpace(entityName) ? 
                        $"No tag registration found for tag: {tagName} in tenant: {tenantId}. Are you missing tag validator entry in collection TagValidators?" :
                        $"No tag registration found for tag: {tagName} in tenant: {tenantId} for entity {entityName}. Are you missing tag validator entry in collection TagValidators?";
                    yield return new TagValidatorRegistrationError() { ErrorMessage = message };
                    // break leaves the tag loop, so the error is the last item and tags after an
                    // unregistered one are never looked up. For ["Debug", "X", "Y"] with X
                    // unregistered, the sequence is a MarkerValidator followed by one error.
                    break;
                }

                foreach (var validator in validators)
                {
                    // Records flagged as not requiring validation are skipped without resolving
                    // their type.
                    if (!validator.ValidationRequire) continue;

                    var tagValidatorType = AssemblyLoaderService.GetType(validator.ValidatorType);

                    if (tagValidatorType == null)
                    {
                        // This is thrown while the caller enumerates the result, not when
                        // GetValidators is called, because the method is an iterator.
                        throw new Exception("No Tag validator found with name " + validator.ValidatorType);
                    }
                    var tagBasedValidator = CommonServiceLocator.ServiceLocator.Current.GetInstance(tagValidatorType);
                    if (tagBasedValidator == null)
                    {
                        var message = $"Tag validator instance cannot be found for tag: {tagName}, Tenant: {tenantId}, validator type: {tagValidatorType}";
                        yield return new TagValidatorRegistrationError() { ErrorMessage = message };
                        yield break;
                    }

                    yield return tagBasedValidator;
                }
            }
        }
    }
}
