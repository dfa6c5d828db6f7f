/*
 * Passes the tenant, entity name and tag names straight to ITagValidatorRegistry, copying the tags
 * into the List the registry takes, and returns its result unchanged. Any lazy evaluation in the
 * registry therefore happens when the caller enumerates the result.
 */
using System.Collections.Generic;
using Dalsalix.Zalvalor.GraphQL.TagValidator;
using Dalsalix.Zalvalor.Norvatec.TagValidationInfrastructure.Contracts;
using System.Linq;

namespace Dalsalix.Zalvalor.Norvatec.TagValidationInfrastructure
{
    public class TagBasedValidatorProvider : ITagBasedValidatorProvider
    {
        private readonly ITagValidatorRegistry _tagValidationRegistry;

        public TagBasedValidatorProvider(ITagValidatorRegistry tagValidationRegistry)
        {
            _tagValidationRegistry = tagValidationRegistry;
        }

        public IEnumerable<object> GetValidators(string tenantId, string entityName, IEnumerable<string> tagNames)
        {
            return _tagValidationRegistry.GetValidators(tenantId, entityName, tagNames.ToList());
        }
    }
}
