/*
 * Has the same lookup shape as the provider contract, except that the tag names arrive as a List.
 */
namespace Dalsalix.Zalvalor.Norvatec.TagValidationInfrastructure.Contracts
{
    using System.Collections.Generic;

    public interface ITagValidatorRegistry
    {
        IEnumerable<object> GetValidators(string tenantId, string entityName, List<string> tagNames);
    }
}
