/*
 * Defines a contract that returns untyped validator objects for a tenant, an entity name and some
 * tag names.
 */
namespace Dalsalix.Zalvalor.Norvatec.TagValidationInfrastructure.Contracts
{
    using System.Collections.Generic;

    public interface ITagBasedValidatorProvider
    {
        IEnumerable<object> GetValidators(string tenantId, string entityName, IEnumerable<string> tagNames);
    }
}
