/*
 * Plain classes that mirror the JSON of a GraphQL introspection response, from __schema down to
 * type and field entries. The lower-case property names match the JSON keys, so a serializer can
 * bind them without renaming. Many members are typed object, so nested parts such as field types,
 * args, interfaces and enum values stay untyped.
 */
using System.Collections.Generic;

namespace Dalsalix.Zalvalor.Norvatec.Models
{
    public class IntrospectionQueryResult
    {
        public IntrospectionQueryResultDataSchema __schema { get; set; }
    }

    public class IntrospectionQueryResultDataSchema
    {
        /// <summary>
        /// Query and mutation root types are identified only by name.
        /// </summary>
        public IntrospectionQueryResultDataSchemaqueryType queryType { get; set; }
        public IntrospectionQueryResultDataSchemaqueryType mutationType { get; set; }
        public object directives { get; set; }
        public string subscriptionType { get; set; }
        /// <summary>
        /// Each entry describes one named type, and its fields stay an untyped object.
        /// </summary>
        public IntrospectionQueryResultDataSchematypes[] types { get; set; }
    }

    public class IntrospectionQueryResultDataSchemaqueryType
    {
        public string name { get; set; }
    }

    public class IntrospectionQueryResultDataSchematypes
    {
        public string kind { get; set; }
        public string name { get; set; }
        public object description { get; set; }
        public object fields { get; set; }
        public object inputFields { get; set; }
        public object interfaces { get; set; }
        public object enumValues { get; set; }
        public object possibleTypes { get; set; }
    }

    /// <summary>
    /// Typed form of one field entry; only its name is a string.
    /// </summary>
    public class IntrospectionQueryResultDataSchematypesField
    {
        public object description { get; set; }
        public string name { get; set; }
        public object args { get; set; }
        public object type { get; set; }
        public object isDeprecated { get; set; }
        public object deprecationReason { get; set; }
    }

    /// <summary>
    /// Wraps typed field entries under a fields key.
    /// </summary>
    public class IntrospectionQueryResultDataSchematypesFieldList
    {
        public List<IntrospectionQueryResultDataSchematypesField> fields { get; set; }
    }
}
