/*
 * Defines a contract that checks one entity and returns a FluentValidation result holding any
 * failures.
 */
namespace Dalsalix.Zalvalor.Norvatec.TagValidationInfrastructure.Contracts
{
    using FluentValidation.Results;
    using Dalsalix.Zalvalor.GraphQL.Entity;

    public interface ITagBasedValidationEngine
    {
        ValidationResult ValidateByTags(EntityBase entity);
    }
}
