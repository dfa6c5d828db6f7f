/*
 * Drives the platform client and services against raw collections that the test base seeds, and
 * checks both the command results and the stored documents afterwards. Each test does its work
 * inside a using block opened by Act with a role name, and optionally a tenant, and disposes it
 * before reading data back through the Collection and Book helpers. JobTests covers the generic
 * insert, update, push-update and delete commands, security permission changes, paged and
 * aggregate queries, metadata, introspection filtering and the tag-validator repository.
 * CacheJobTests starts without booting, so it can check that Boot fills each tenant's caches and
 * that only the sync command refreshes them later.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommonServiceLocator;
using Dalsalix.Zalvalor.Bus.Contracts;
using Dalsalix.Zalvalor.EntityCache.Contracts;
using Dalsalix.Zalvalor.GraphQL.Entity;
using Dalsalix.Zalvalor.GraphQL.TagValidator;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.Norvatec.Client.Abstraction;
using Dalsalix.Zalvalor.Norvatec.Client.Extension;
using Dalsalix.Zalvalor.Norvatec.Commands;
using Dalsalix.Zalvalor.Norvatec.Models;
using Dalsalix.Zalvalor.Norvatec.Models.Domain;
using Dalsalix.Zalvalor.Norvatec.Queries;
using Dalsalix.Zalvalor.Norvatec.RedisCacheStorage;
using MetaDataContracts;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json.Linq;
using SimpleInjector;
using SimpleInjector.Lifestyles;
using Xunit;

namespace Backend.Tests
{
    public class JobTests : PlatformTest
    {
        /// <summary>
        /// Builds a Book delete command from a raw JSON filter string, so each test only has to
        /// state which records it targets.
        /// </summary>
        private static GenericDeleteCommand Delete(string filter) => new GenericDeleteCommand { TypeName = "Book", TypeFullName = BookType, Filter = filter };

        // Edition's column permissions name its columns in camel case, as a client sends them.
        private const string EditionData = "{\"format\":\"Audio\",\"tags\":[\"Fiction\"]}";

        /// <summary>
        /// Expects exactly one Edition document (Single throws otherwise) in which the sent
        /// "format":"Audio" now reads Format equal to 1 and no lower-case "format" field remains.
        /// So the sent name was mapped onto the existing column rather than added as a new field,
        /// and its value was stored as the number.
        /// </summary>
        private static void AssertEdition()
        {
            var edition = Collection("Editions").Find(new BsonDocument()).Single();
            Assert.Equal(1, edition["Format"]);
            Assert.False(edition.Contains("format"));
        }

        [Fact]
        public async Task Register_both_containers_serve_the_client_and_carry_a_command()
        {
            using (Act("editor"))
            {
                // A DeletedCount of 1 proves the shared client removed book-1 before the second
                // container exists.
                Assert.Equal(1, ((DeleteResult)(await Client.GenericDelete(Delete("{\"_id\":\"book-1\"}"))).Result).DeletedCount);
            }

            // A second container is built from scratch with AddPlatformDataService. The async
            // scoped lifestyle must be set before registration because the client is resolved
            // inside BeginScope below.
            var container = new Container();
            container.Options.DefaultScopedLifestyle = new AsyncScopedLifestyle();
            container.AddPlatformDataService();
            // SetLocatorProvider replaces the process-wide CommonServiceLocator provider, so code
            // that resolves through ServiceLocator from here on gets instances from this new
            // container.
            ServiceLocator.SetLocatorProvider(() => new ServiceProviderServiceLocator(container));
            using (AsyncScopedLifestyle.BeginScope(container))
            using (Act("editor"))
            {
                Assert.Equal(1, ((DeleteResult)(await container.GetInstance<IPDSClient>().GenericDelete(Delete("{\"_id\":\"book-2\"}"))).Result).DeletedCount);
            }
            // Both deletes are checked on the raw data after their scopes close, so each
            // container's client really wrote to the same store.
            Assert.Null(Book("book-1"));
            Assert.Null(Book("book-2"));
        }

        [Fact]
        public async Task Insert_saves_the_entity_with_defaults_and_row_level_fields()
        {
            using (Act("editor"))
            {
                var response = await Client.GenericInsert(new GenericInsertCommand { TypeName = "Book", TypeFullName = BookType, EntityData = NewBook("book-7", "Fiction") });
                Assert.True(response.Success);
                var readBack = Get<IValidationRepository>().GetItemById("book-7", "Book");
                Assert.Equal(User, readBack.CreatedBy);
            }
            // Read back raw rather than through the repository, so fields the command may not have
            // set (tenant, language, read roles) are seen exactly as stored; the role array must
            // match in order, reader then editor.
            var stored = Book("book-7");
            Assert.Equal(TenantA, stored["TenantId"]);
            Assert.Equal("en-US", stored["Language"]);
            Assert.Equal(new BsonArray { "reader", "editor" }, stored["RolesAllowedToRead"]);
            Assert.Equal(new BsonArray { "Eva Moe" }, stored["Authors"]);
        }

        [Fact]
        public async Task Update_sets_the_fields_on_the_records_the_user_may_update()
        {
            using (Act("editor"))
            {
                // The filter "{}" selects every Book, yet only some may be changed: below, book-1
                // and book-2 take the new values while book-3 keeps "Private Notes", so records
                // this user may not update are left out.
                var response = await Client.GenericUpdate(new GenericUpdateCommand
                {
                    TypeName = "Book", TypeFullName = BookType, Filter = "{}",
                    EntityData = JObject.Parse("{\"Title\":\"Renamed\",\"Authors\":[\"Ola Nord\"],\"Tags\":[\"Fiction\"]}")
                });
                Assert.True(response.Success);
            }
            // Authors is replaced by the single sent name rather than merged, which is the
            // difference from the push update test.
            Assert.Equal(new BsonArray { "Ola Nord" }, Book("book-2")["Authors"]);
            Assert.Equal("Renamed", Book("book-1")["Title"]);
            Assert.Equal("Private Notes", Book("book-3")["Title"]);
            using (Act("editor"))
            {
                Assert.True((await Client.GenericUpdate(new GenericUpdateCommand { TypeName = "Edition", TypeFullName = "Library.Entities.Edition", Filter = "{}", EntityData = JObject.Parse(EditionData) })).Success);
            }
            AssertEdition();
        }

        [Fact]
        public async Task Push_update_adds_to_arrays_and_replaces_tags()
        {
            using (Act("editor"))
            {
                // Only book-2 is targeted. Its Authors must end with three names, one of which was
                // not in the request, so the pushed names join what was stored, while Tags is
                // replaced outright by ["Fiction"].
                var response = await Client.GenericPushUpdate(new GenericPushUpdateCommand
                {
                    TypeName = "Book", TypeFullName = BookType, Filter = "{\"_id\":\"book-2\"}",
                    EntityData = JObject.Parse("{\"Authors\":[\"Ann Berg\",\"Siv Ek\"],\"Tags\":[\"Fiction\"]}")
                });
                Assert.True(response.Success);
            }
            Assert.Equal(new BsonArray { "Ann Berg", "Jon Dahl", "Siv Ek" }, Book("book-2")["Authors"]);
            Assert.Equal(new BsonArray { "Fiction" }, Book("book-2")["Tags"]);
            using (Act("editor"))
            {
                Assert.True((await Client.GenericPushUpdate(new GenericPushUpdateCommand { TypeName = "Edition", TypeFullName = "Library.Entities.Edition", Filter = "{}", EntityData = JObject.Parse(EditionData) })).Success);
            }
            AssertEdition();
        }

        [Fact]
        public async Task Delete_removes_what_the_filter_selects()
        {
            using (Act("editor"))
            {
                // Pages below 250 matches two books; with book-1 the only one left, this tenant's
                // Books collection must have held exactly three.
                var response = await Client.GenericDelete(Delete("{\"Pages\":{\"$lt\":250}}"));
                Assert.Equal(2, ((DeleteResult)response.Result).DeletedCount);
            }
            // Equal on the id sequence also fails if any extra document survived, not only if
            // book-1 is missing.
            Assert.Equal(new[] { "book-1" }, Collection("Books").Find(new BsonDocument()).ToList().Select(b => b["_id"].AsString));
        }

        [Fact]
        public async Task Change_security_permission_replaces_lists_and_archives_the_old_ones()
        {
            using (Act("editor"))
            {
                // IsArchiveRequired makes the old permission lists be copied out before book-2's
                // lists are overwritten; ModifiedCount 1 confirms only that book was changed.
                var response = await Client.ChangeSecurityPermission(new ChangeSecurityPermissionCommand
                {
                    EntityName = "Book", EntityFullName = BookType, Filter = "{\"_id\":\"book-2\"}", IsArchiveRequired = true,
                    ReferenceId = "ticket-42", RolesAllowedToRead = new[] { "editor" }, IdsAllowedToRead = new[] { "u-7" }
                });
                Assert.Equal(1, ((UpdateResult)response.Result).ModifiedCount);
            }
            Assert.Equal(new BsonArray { "editor" }, Book("book-2")["RolesAllowedToRead"]);
            Assert.Equal(new BsonArray { "u-7" }, Book("book-2")["IdsAllowedToRead"]);
            // Single expects exactly one archive record. It keeps the replaced read roles (reader,
            // editor) and the request's reference id, while the book now holds only the new lists.
            var archive = Collection("EntitySecurityPermissionsArchives").Find(new BsonDocument()).Single();
            Assert.Equal("book-2", archive["ArchivedItemId"]);
            Assert.Equal("ticket-42", archive["ReferenceId"]);
            Assert.Equal(new BsonArray { "reader", "editor" }, archive["RolesAllowedToRead"]);
        }

        [Fact]
        public async Task Generic_query_returns_typed_pages_and_the_count()
        {
            using (Act("editor"))
            {
                // With three matching books and a page size of 2, page 2 holds just the third
                // book, so Single checks both the paging and the TotalCount of 3 that ReturnCount
                // asks for.
                var query = BookQuery("ItemId", "Title", "Publisher");
                query.ReturnCount = true;
                query.PageSize = 2;
                query.PageNumber = 2;
                var response = await Client.GetByGenericMongoQuery(query);
                Assert.True(response.Success);
                Assert.Equal(3, response.TotalCount);
                var book = Assert.Single((IEnumerable<object>)response.Data);
                // The returned item's runtime type has BookType's full name, so results are typed
                // entities rather than raw documents; the dynamic access then reads the nested
                // Publisher object.
                Assert.Equal(BookType, book.GetType().FullName);
                Assert.Equal("book-1", ((EntityBase)book).ItemId);
                Assert.Equal("North Press", ((dynamic)book).Publisher.Name);
            }
        }

        [Fact]
        public async Task Aggregate_query_groups_what_the_user_may_read()
        {
            // Run as "reader", so the grouping only sees books that role may read.
            using (Act("reader"))
            {
                var response = await Client.GetByAggregateQuery(new AggregateQuery
                {
                    EntityName = "Book", Group = "{\"_id\":\"$Publisher.Name\",\"Pages\":{\"$sum\":\"$Pages\"}}", Sort = "{\"_id\":1}",
                    ReturnData = true, ReturnCount = true, PageNumber = 1, PageSize = 10
                });
                // TotalCount counts groups, not books. All readable books share one publisher, so
                // there is one group whose Pages sum is 530.
                Assert.Equal(1, response.TotalCount);
                var group = (IDictionary<string, object>)Assert.Single((IEnumerable<object>)response.Data);
                Assert.Equal("North Press", group["_id"]);
                Assert.Equal(530, group["Pages"]);
            }
        }

        [Fact]
        public void Metadata_describes_the_loaded_entities()
        {
            // The platform's own Connection entity and the permission archive entity must appear
            // next to the loaded Book type.
            var metas = Get<IEntityMetaDataProvider>().Get(true).ToList();
            Assert.Contains(metas, m => m.FullName == "Dalsalix.Zalvalor.GraphQL.Entity.Connection");
            Assert.Contains(metas, m => m.EntityName == "EntitySecurityPermissionsArchive");
            var book = metas.Single(m => m.FullName == BookType).AttributeMetas.ToList();
            var authors = book.Single(a => a.Name == "Authors");
            Assert.True(authors.IsCollection);
            Assert.Equal("String", authors.DataType);
            // Nested object attributes are listed in declaration order: Name, then City.
            Assert.Equal(new[] { "Name", "City" }, book.Single(a => a.Name == "Publisher").ObjectTypeDetails.AttributeMetas.Select(a => a.Name));
        }

        [Fact]
        public void Introspection_filter_keeps_entities_with_column_permissions()
        {
            // Local helper building one schema type entry; fields stays null except on the Queries
            // root type.
            IntrospectionQueryResultDataSchematypes Type(string kind, string name, object fields = null) =>
                new IntrospectionQueryResultDataSchematypes { kind = kind, name = name, fields = fields };
            var data = new IntrospectionQueryResult
            {
                __schema = new IntrospectionQueryResultDataSchema
                {
                    types = new[]
                    {
                        Type("OBJECT", "Book"), Type("OBJECT", "Movie"), Type("SCALAR", "String"), Type("OBJECT", "__Type"),
                        Type("OBJECT", "Queries", new[] { new { name = "Books" }, new { name = "Movies" }, new { name = "AggregateQuery" } })
                    }
                }
            };
            // Passed by ref and starting null, so the filter receives no field list from an
            // earlier call.
            List<IntrospectionQueryResultDataSchematypesField> cached = null;
            using (Act("editor"))
            {
                var result = new IntrospecDataService(Get<Dalsalix.Zalvalor.Infrastructure.Repository.Contracts.IRepository>()).FilterIntroSpecQueryData<object>(data, ref cached);
                // Movie is dropped while Book stays; the scalar and the double-underscore type are
                // kept even though they are not entities, and the order of the kept types is
                // unchanged.
                Assert.Equal(new[] { "Book", "String", "__Type", "Queries" }, result.__schema.types.Select(t => t.name));
                var fields = (IEnumerable<IntrospectionQueryResultDataSchematypesField>)result.__schema.types.Last().fields;
                // The Movies root field goes with its entity, while AggregateQuery, which names no
                // entity type, is kept.
                Assert.Equal(new[] { "Books", "AggregateQuery" }, fields.Select(f => f.name));
            }
        }

        [Fact]
        public void Tag_validator_look_ups_read_the_tenant_database()
        {
            using (Act("editor"))
            {
                var repository = Get<IValidationRepository>();
                // The same connection yields true or false depending on the book and the tag asked
                // for, so the look-up checks both the item and its tags.
                Assert.True(repository.IsConnectionWithTagsExists("Showcase", "main", "Book", "book-2", new[] { "Featured" }));
                Assert.False(repository.IsConnectionWithTagsExists("Showcase", "main", "Book", "book-1", new[] { "Featured" }));
                Assert.True(repository.IsConnectionExists("Showcase", "main", "Book", "book-4"));
                // Update permission on book-3 is granted to Owner with no roles but refused to
                // User even with the editor role, while book-1 allows User as editor.
                Assert.True(repository.EntityExistsWithUpdatePermission("Book", "book-3", Owner, new string[0]));
                Assert.False(repository.EntityExistsWithUpdatePermission("Book", "book-3", User, new[] { "editor" }));
                Assert.True(repository.EntityExistsWithUpdatePermission("Book", "book-1", User, new[] { "editor" }));
            }
            // Under TenantB the same repository returns that tenant's book-b1, so the look-up
            // follows the active tenant's database.
            using (Act("editor", tenant: TenantB))
            {
                Assert.Equal("Other Tenant Book", ((dynamic)Get<IValidationRepository>().GetFullItemById("book-b1", "Book", Get<Dalsalix.Zalvalor.Norvatec.AssemblyServices.IAssemblyLoaderService>().GetType(BookType))).Title);
            }
        }
    }

    /// <summary>
    /// Built with boot disabled, so every cache starts empty and each test decides when Boot runs.
    /// </summary>
    public class CacheJobTests : PlatformTest
    {
        public CacheJobTests() : base(boot: false)
        {
        }

        [Fact]
        public async Task Boot_fills_each_tenants_caches_with_its_own_records()
        {
            using (Act("editor"))
            {
                // Before Boot the read model cache holds nothing for Book, which gives the counts
                // below meaning.
                Assert.Null(await Get<IEntityCache>().Get<UserReadableData>("Book", ""));
            }
            await Boot();
            using (Act("editor", tenant: TenantA))
            {
                // TenantA's Book has 6 column-permission attributes, of which 5 are readable;
                // TenantB's has 2 with only Title readable, so each tenant is cached from its own
                // records.
                Assert.Equal(6, (await Get<IRedisCacheStorage>().Get<EntityColumnPermisssion>("Book")).Attributes.Length);
                Assert.Equal(5, (await Get<IEntityCache>().Get<UserReadableData>("Book", "")).UserReadableFields.Length);
            }
            using (Act("editor", tenant: TenantB))
            {
                Assert.Equal(2, (await Get<IRedisCacheStorage>().Get<EntityColumnPermisssion>("Book")).Attributes.Length);
                Assert.Equal(new[] { "Title" }, (await Get<IEntityCache>().Get<UserReadableData>("Book", "")).UserReadableFields);
            }
        }

        [Fact]
        public async Task Sync_serves_changed_records_where_boot_keeps_the_old()
        {
            await Boot();
            // The raw records change between two boots: readable fields shrink to Title only and
            // permissions become editor.
            Collection("UserReadableDatas").UpdateOne(new BsonDocument("_id", "urd-Book"), new BsonDocument("$set", new BsonDocument("UserReadableFields", new BsonArray { "Title" })));
            Collection("EntityColumnPermisssions").UpdateOne(new BsonDocument("_id", "ecp-Book"), new BsonDocument("$set", new BsonDocument("Permissions", new BsonArray { "editor" })));
            await Boot();
            using (Act("editor"))
            {
                // After the second Boot the cache still gives 5 readable fields, so Boot does not
                // overwrite entries it has already cached.
                Assert.Equal(5, (await Get<IEntityCache>().Get<UserReadableData>("Book", "")).UserReadableFields.Length);
            }
            // Sending the sync command for the read model over the bus is what reloads the cache;
            // both the readable fields and the column permissions now show the changed records.
            await Get<IZalvalorBus>().Send(new SyncCachedDataCommand { ModelType = ModelTypeEnum.ReadModel });
            using (Act("editor"))
            {
                Assert.Equal(new[] { "Title" }, (await Get<IEntityCache>().Get<UserReadableData>("Book", "")).UserReadableFields);
                Assert.Equal(new[] { "editor" }, (await Get<IRedisCacheStorage>().Get<EntityColumnPermisssion>("Book")).Permissions);
            }
        }
    }
}
