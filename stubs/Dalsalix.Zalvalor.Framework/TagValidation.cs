// Stand-in for the maker's tag-validation contracts (no published build exists): the validator
// bases that tag-validator assemblies derive from, and the look-ups they may call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Dalsalix.Zalvalor.GraphQL.Entity;
using FluentValidation.Results;

namespace Dalsalix.Zalvalor.GraphQL.TagValidator
{
    public abstract class ITagSpecificValidator
    {
        public abstract ValidationResult IsSatisfiedby(EntityBase entity);
    }

    /// <summary>
    /// Base of a validator for one entity type; the engine calls its IsSatisfiedby by reflection.
    /// </summary>
    public abstract class ITagSpecificValidator<T> where T : EntityBase
    {
        public abstract ValidationResult IsSatisfiedby(T entity);
    }

    public interface IValidationRepository
    {
        EntityBase GetItemById(string itemId, string entityName);
        object GetFullItemByPropertyName(string itemId, string entityName, Type type, string propertyName);
        object GetFullItemById(string itemId, string entityName, Type type);
        bool IsConnectionWithTagsExists(string parentEntityName, string parentEntityId, string childEntityName, string childEntityId, string[] tag);
        bool IsConnectionExists(string parentEntityName, string parentEntityId, string childEntityName, string childEntityId);
        bool HasAChild(string parentEntityName, string parentEntityId, string childEntityName, string[] tag);
        object GetParent(string childEntityName, string childEntityId, string parentEntityName, string[] tag, Type type);
        bool HasAParent(string childEntityName, string childEntityId, string parentEntityName, string[] tag);
        IEnumerable<EntityBase> GetChildren(string parentEntityName, string parentEntityId, string childEntityName, string[] tag, Type type);
        bool EntityExistsWithUpdatePermission(string entityname, string id, string userId, string[] roles);
        bool EntityExistsWithDeletePermission(string entityname, string id, string userId, string[] roles);
        bool IsExistsAndAllowedToDelete(string entityname, string id, string userId, IEnumerable<string> roles);
        IQueryable<T> GetItems<T>(Expression<Func<T, bool>> dataFilters);
    }
}
