/*
 * Defines a validator contract that takes an entity, its entity name and an insert flag, and
 * returns a FluentValidation result.
 */
namespace Dalsalix.Zalvalor.Norvatec.TagValidationInfrastructure.Contracts
{
    using FluentValidation.Results;
    using Dalsalix.Zalvalor.GraphQL.Entity;

    public interface IBaseEntityValidator
    {
        ValidationResult IsSatisfiedby(EntityBase entity, string entityName, bool forInsert);
    }
}
