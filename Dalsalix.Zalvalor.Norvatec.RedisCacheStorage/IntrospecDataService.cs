/*
 * Trims a GraphQL introspection result so it only exposes schema types and query fields tied to
 * entity names taken from EntityColumnPermisssion records in the repository. The public generic
 * entry point returns mutation-schema data untouched and sends everything else through the reader
 * filter. That filter copies the root schema metadata into a new result and keeps non-object
 * types, introspection types whose names start with "__", and object types tied to an entity or to
 * a fixed query type name. It then replaces the "Queries" type's field list with the fields whose
 * names match those entities. The field list passed by ref works as a caller-held cache: the first
 * filtered result fills it, and later calls reuse it.
 */
using System;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Linq;
using Dalsalix.Zalvalor.Infrastructure.Repository.Contracts;
using Dalsalix.Zalvalor.Norvatec.Models;
using Dalsalix.Zalvalor.Norvatec.Models.Domain;
using Newtonsoft.Json;

namespace Dalsalix.Zalvalor.Norvatec.RedisCacheStorage
{
    /// <summary>
    /// Holds the repository used to read permission records on every filter call.
    /// </summary>
    public class IntrospecDataService
    {
        public IRepository Repository { get; set; }
        /// <summary>
        /// Fixed query-side type names: object types with these exact names are kept, and query
        /// fields named as one of them plus "s" are kept.
        /// </summary>
        private List<string> QuerySchemaTypes { get; set; } = new List<string>() { "Queries", "GenericQueryArgument", "AggregateQueryResponseType", "AggregateQueryArgument" };
        private List<string> MutationSchemaTypes { get; set; } = new List<string>() { "Mutations", "Tenant", "tenant", "MutationResponse_Of_Tenant", "Site", "site", "MutationResponse_Of_Site", "Route", "route", "MutationResponse_Of_Route", "EntityBase", "entityBase", "MutationResponse_Of_EntityBase", "Connection", "connection", "MutationResponse_Of_Connection", "ChangeLogs", "changeLogs", "MutationResponse_Of_ChangeLogs", "ChangeSecurityPermissionArgument", "MutationResponse_Of_Runtime", "AggregateQueryArgument" };
        public IntrospecDataService(IRepository repository)
        {
            this.Repository = repository;
        }
        /// <summary>
        /// Builds a new result for the reader side. When the repository has no permission records,
        /// only the root metadata is copied and types is never assigned.
        /// </summary>
        private IntrospectionQueryResult FilterForReaderService(IntrospectionQueryResult data, ref List<IntrospectionQueryResultDataSchematypesField> CachedSchemaResultQueryFields)
        {
            // queryType, mutationType, directives and subscriptionType carry over as they are;
            // types is filled below only when entity names exist.
            IntrospectionQueryResult result = new IntrospectionQueryResult()
            {
                __schema = new IntrospectionQueryResultDataSchema()
                {
                    queryType = data.__schema.queryType,
                    mutationType = data.__schema.mutationType,
                    directives = data.__schema.directives,
                    subscriptionType=data.__schema.subscriptionType
                }
            };

            // Every record with a non-null ItemId contributes its EntityName; duplicate names do
            // no harm because the names are only tested with Any.
            List<EntityColumnPermisssion> entityNameObjects = Repository.GetItems<EntityColumnPermisssion>(e => e.ItemId != null).ToList();
            if (entityNameObjects.Count > 0)
            {
                List<string> entityNames = entityNameObjects.Select(e => e.EntityName).ToList();

                // For an entity named "Site", the types "Site" and
                // "GenericQueryResponse_ListOf_Site" are kept. Any object type named in
                // QuerySchemaTypes is also kept, since that check sits inside the Any over a
                // non-empty list.
                result.__schema.types = data.__schema.types.Where(t =>
                    (t.kind != "OBJECT") ||
                    (t.kind == "OBJECT" && t.name.StartsWith("__")) ||
                    (t.kind == "OBJECT" && (entityNames.Any(s => s == t.name || "GenericQueryResponse_ListOf_" + s == t.name || QuerySchemaTypes.Contains(t.name))))
                   ).ToArray();

                // The cache is filled only when it is null or empty, so fields read on the first
                // call are reused even if the schema passed later differs. The JSON round trip
                // turns the "Queries" fields into a new
                // IntrospectionQueryResultDataSchematypesFieldList whose objects are separate from
                // the schema's own.
                if (CachedSchemaResultQueryFields == null || CachedSchemaResultQueryFields.Count == 0)
                {
                    CachedSchemaResultQueryFields = JsonConvert.DeserializeObject<IntrospectionQueryResultDataSchematypesFieldList>(JsonConvert.SerializeObject(new { fields = result.__schema.types.Where(t => t.name == "Queries").FirstOrDefault().fields })).fields;
                }

                // A field survives if it is "AggregateQuery" or if its name is an entity or query
                // type name plus "s". For example, entity "Site" keeps field "Sites", while a
                // field "Site" is dropped.
                List<IntrospectionQueryResultDataSchematypesField> ValidFields = CachedSchemaResultQueryFields.Where(f => (f.name == "AggregateQuery") || (QuerySchemaTypes.Any(tf => tf + "s" == f.name)) || (entityNames.Any(s => s + "s" == f.name))).ToList();

                // Only the "Queries" type, and only when it already has fields, gets its list
                // swapped for the filtered one. Every other type passes through as it is.
                result.__schema.types = result.__schema.types.Select(t =>
                {
                    if (t.name == "Queries" && t.fields != null)
                    {
                        t.fields = null;
                        t.fields = ValidFields;
                        return t;
                    }
                    return t;
                }).ToArray();
            }
            return result;
        }
        private IntrospectionQueryResult FilterForWriterService(IntrospectionQueryResult data, ref List<IntrospectionQueryResultDataSchematypesField> CachedSchemaResultQueryFields)
        {
            IntrospectionQueryResult result = new IntrospectionQueryResult()
            {
                __schema = new IntrospectionQueryResultDataSchema()
                {
                    queryType = data.__schema.queryType,
                    mutationType = data.__schema.mutationType,
                    directives = data.__schema.directives,
                    subscriptionType=data.__schema.subscriptionType
                }
            };

            List<EntityColumnPermisssion> entityNameObjects = Repository.GetItems<EntityColumnPermisssion>(e => e.ItemId != null).ToList();
            if (entityNameObjects.Count > 0)
            {
                List<string> entityNames = entityNameObjects.Select(e => e.EntityName).ToList();
                result.__schema.types = data.__schema.types.Where(t =>
                    (t.kind != "OBJECT" && t.kind != "INPUT_OBJECT") ||
                    (t.kind == "OBJECT" && t.name.StartsWith("__")) ||
                    (t.kind == "OBJECT" && (entityNames.Any(s => s == t.name || "MutationResponse_Of_" + s == t.name || MutationSchemaTypes.Contains(t.name)))) ||
                    (t.kind == "INPUT_OBJECT" && (entityNames.Any(s => s == t.name || "MutationResponse_Of_" + s == t.name || MutationSchemaTypes.Contains(t.name))))
                   ).ToArray();

                if (CachedSchemaResultQueryFields == null || CachedSchemaResultQueryFields.Count == 0)
                {
                    CachedSchemaResultQueryFields = JsonConvert.DeserializeObject<IntrospectionQueryResultDataSchematypesFieldList>(JsonConvert.SerializeObject(new { fields = result.__schema.types.Where(t => t.name == "Mutations").FirstOrDefault().fields })).fields;
                }

                List<IntrospectionQueryResultDataSchematypesField> ValidFields = CachedSchemaResultQueryFields.Where(f => (MutationSchemaTypes.Any(tf => tf == f.name)) || (entityNames.Any(s => s == f.name))).ToList();

                result.__schema.types = result.__schema.types.Select(t =>
                {
                    if (t.name == "Mutations" && t.fields != null)
                    {
                        t.fields = null;
                        t.fields = ValidFields;
                        return t;
                    }
                    return t;
                }).ToArray();
            }
            return result;
        }
        /// <summary>
        /// A type argument whose full name contains "NorvatecGraphQlMutationSchema" returns the data
        /// unchanged and leaves the cached list as it was; every other type gets the reader filter.
        /// </summary>
        public IntrospectionQueryResult FilterIntroSpecQueryData<T>(IntrospectionQueryResult data, ref List<IntrospectionQueryResultDataSchematypesField> CachedSchemaResultQueryFields)
        {
            if (typeof(T).FullName.Contains("NorvatecGraphQlMutationSchema"))
                return data;
            return FilterForReaderService(data, ref CachedSchemaResultQueryFields);
        }
    }
}
