/*
 * An entity record that links a tag name to a validator type name, a required flag and the entity
 * it targets.
 */
namespace Dalsalix.Zalvalor.Norvatec.TagValidationInfrastructure.Model
{
    using Dalsalix.Zalvalor.GraphQL.Entity;

    public class TagValidator : EntityBase
    {
        public string TagName { get; set; }

        public string ValidatorType { get; set; }

        public bool ValidationRequire { get; set; }

        public string AppliesToEntity { get; set; }
    }
}
