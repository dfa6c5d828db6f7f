/*
 * Integration tests of the platform rules against the seeded Books of TenantA. They cover row and
 * column level security, tag validation, insert and query validation, session dynamic roles,
 * metadata type classification and tag string rules. Each test runs inside Act scopes that pick
 * roles and user, then calls the IPDSClient. It then checks either the response or, through Book
 * and Collection, what MongoDB really holds. Refused commands report their messages in
 * ValidationResult rather than throwing. Query results come back in ascending Pages order: book-3,
 * book-2, book-1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dalsalix.Zalvalor.GraphQL.Entity;
using Dalsalix.Zalvalor.Norvatec.Commands;
using Dalsalix.Zalvalor.Norvatec.Models;
using Dalsalix.Zalvalor.Norvatec.TagValidationInfrastructure;
using Dalsalix.Zalvalor.Norvatec.TagValidationInfrastructure.Contracts;
using EntityBasedMetaData;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json.Linq;
using StackExchange.Redis;
using Xunit;

namespace Backend.Tests
{
    public class RuleTests : PlatformTest
    {
        /// <summary>
        /// Data is parsed at once, so malformed JSON throws here rather than in the client.
        /// </summary>
        private static GenericUpdateCommand Update(string filter, string data) =>
            new GenericUpdateCommand { TypeName = "Book", TypeFullName = BookType, Filter = filter, EntityData = JObject.Parse(data) };

        /// <summary>
        /// Asserts that the insert failed and returns its messages; callers check separately that
        /// nothing was written.
        /// </summary>
        private static async Task<List<string>> InsertErrors(EntityBase book)
        {
            var response = await Client.GenericInsert(new GenericInsertCommand { TypeName = "Book", TypeFullName = BookType, EntityData = book });
            Assert.False(response.Success);
            return Errors(response.ValidationResult);
        }

        [Fact]
        public async Task Row_level_security_grants_by_role_or_id_and_nothing_else()
        {
            // A non-owner reader sees only book-2 and book-1. The delete with filter {} matches
            // every book yet removes none.
            using (Act("reader"))
            {
                Assert.Equal(new[] { "book-2", "book-1" }, Ids(await Client.GetByGenericMongoQuery(BookQuery("ItemId"))));
                var deleted = await Client.GenericDelete(new GenericDeleteCommand { TypeName = "Book", TypeFullName = BookType, Filter = "{}" });
                Assert.Equal(0, ((DeleteResult)deleted.Result).DeletedCount);
            }
            // Same role, but as Owner: book-3 appears, so that grant follows the user id rather
            // than the role.
            using (Act("reader", user: Owner))
            {
                Assert.Equal(new[] { "book-3", "book-2", "book-1" }, Ids(await Client.GetByGenericMongoQuery(BookQuery("ItemId"))));
            }
            using (Act("editor"))
            {
                // The editor role alone can't write book-3. The call doesn't throw, and the direct
                // read below shows the title stayed.
                await Client.GenericUpdate(Update("{\"_id\":\"book-3\"}", "{\"Title\":\"Changed\",\"Tags\":[\"Fiction\"]}"));
            }
            Assert.Equal("Private Notes", Book("book-3")["Title"]);
            using (Act("editor", user: Owner))
            {
                await Client.GenericUpdate(Update("{\"_id\":\"book-3\"}", "{\"Title\":\"Changed\",\"Tags\":[\"Fiction\"]}"));
            }
            Assert.Equal("Changed", Book("book-3")["Title"]);
            // Still three books, so neither the delete nor the updates added or removed rows.
            Assert.Equal(3, Collection("Books").CountDocuments(new BsonDocument()));
        }

        [Fact]
        public async Task Column_level_security_checks_entity_and_columns_and_trims_the_projection()
        {
            // A guest lacks update permission on the entity itself, so no column is reported.
            using (Act("guest"))
            {
                var response = await Client.GenericUpdate(Update("{}", "{\"Title\":\"X\",\"Tags\":[\"Fiction\"]}"));
                Assert.Equal(new[] { "Don't have permission to update entity" }, Errors(response.ValidationResult));
            }
            using (Act("reader"))
            {
                // The single message names only Tags, so the reader may update Title but the whole
                // update is still refused.
                var response = await Client.GenericUpdate(Update("{}", "{\"Title\":\"X\",\"Tags\":[\"Fiction\"]}"));
                Assert.Equal(new[] { "Don't have permission to update column Tags" }, Errors(response.ValidationResult));
                // Publisher is requested yet comes back null on every row while Title is filled.
                // Unreadable columns are trimmed from the projection instead of failing the query.
                var books = ((IEnumerable<object>)(await Client.GetByGenericMongoQuery(BookQuery("ItemId", "Title", "Publisher"))).Data).Cast<dynamic>().ToList();
                Assert.All(books, b => Assert.Null(b.Publisher));
                Assert.All(books, b => Assert.NotNull(b.Title));
            }
            // Both updates were refused, so the seeded title remains.
            Assert.Equal("Winter Roads", Book("book-1")["Title"]);
        }

        [Fact]
        public async Task Tag_validation_rejects_bad_and_unregistered_tags_and_runs_registered_validators()
        {
            using (Act("editor"))
            {
                // The cases go from an empty tag string, to an empty tags array, to Poetry
                // unregistered beside the accepted Fiction, to the Featured validator.
                Assert.Equal(new[] { "Null or empty string can not be a valid tag" }, await InsertErrors(NewBook("book-5", "")));
                Assert.Equal(new[] { "Tags array can not be null or empty" }, await InsertErrors(NewBook("book-5")));
                Assert.StartsWith("No tag registration found for tag: Poetry", (await InsertErrors(NewBook("book-5", "Fiction", "Poetry"))).Single());
                Assert.Equal(new[] { "A featured record must be linked from the main showcase" }, await InsertErrors(NewBook("book-5", "Featured")));
                // The same Featured tag passes for book-4, so its validator looks at the record's
                // id and its showcase link, not at the tag alone.
                var linked = await Client.GenericInsert(new GenericInsertCommand { TypeName = "Book", TypeFullName = BookType, EntityData = NewBook("book-4", "Featured") });
                Assert.True(linked.Success);
            }
            // None of the refused inserts wrote book-5.
            Assert.Null(Book("book-5"));
        }

        [Fact]
        public async Task Insert_validation_needs_insert_rights_a_language_and_a_new_id()
        {
            using (Act("reader"))
            {
                // A reader fails row level security on insert before any other check.
                Assert.Equal(new[] { "Failed to meet row level security" }, await InsertErrors(NewBook("book-5", "Fiction")));
            }
            using (Act("editor"))
            {
                // book-1 is in the seed, so the new-id check fails.
                Assert.Equal(new[] { "Item Id already exists" }, await InsertErrors(NewBook("book-1", "Fiction")));
                var book = NewBook("book-5", "Fiction");
                book.Language = "";
                var validator = Get<IBaseEntityValidator>();
                // The validator is called directly. With the last argument false, the existing
                // book-1 is valid below, so that flag governs the new-id check.
                var result = validator.IsSatisfiedby(book, "Book", true);
                Assert.Equal(new[] { "Language field should not be empty" }, result.Errors.Select(e => e.ErrorMessage));
                Assert.True(validator.IsSatisfiedby(NewBook("book-1", "Fiction"), "Book", false).IsValid);
            }
            Assert.Null(Book("book-5"));
        }

        [Fact]
        public async Task Query_validation_checks_readable_fields_entity_permission_and_paging()
        {
            using (Act("editor"))
            {
                // IdsAllowedToRead can't be read even by an editor. Here the whole query fails,
                // unlike the trimmed Publisher column.
                var unreadable = await Client.GetByGenericMongoQuery(BookQuery("Title", "IdsAllowedToRead"));
                Assert.Equal(new[] { "Failed to qualify UserReadableDatas" }, Errors(unreadable.ValidationResult));
                var tooLarge = BookQuery("Title");
                // One over the limit of 100.
                tooLarge.PageSize = 101;
                Assert.Equal(new[] { "PageSize should not be greater than 100" }, Errors((await Client.GetByGenericMongoQuery(tooLarge)).ValidationResult));
                // With no projection and ReturnCount set, only TotalCount is checked, and an
                // editor counts all three books.
                var countOnly = BookQuery();
                countOnly.ProjectedFields = null;
                countOnly.ReturnCount = true;
                Assert.Equal(3, (await Client.GetByGenericMongoQuery(countOnly)).TotalCount);
            }
            using (Act("guest"))
            {
                // A guest has no read permission on the entity.
                Assert.Equal(new[] { "Failed to qualify EntityPermissions" }, Errors((await Client.GetByGenericMongoQuery(BookQuery("Title"))).ValidationResult));
            }
        }

        [Fact]
        public async Task Dynamic_roles_of_the_session_widen_rows_and_columns()
        {
            // Read again because the base class keeps its settings private.
            var settings = new Dalsalix.Zalvalor.ZalvalorConfig.Provider.FileBasedZalvalorConfigProvider().GetAppConfig().AppSettings;
            using (var redis = ConnectionMultiplexer.Connect(settings.GetValue("RedisConnectionString")))
            {
                // The key is DYNA-ROLES- plus the session id, holding a JSON array of role names.
                // The base constructor's flush removes it before the next test.
                redis.GetDatabase().StringSet("DYNA-ROLES-s1", "[\"editor\"]");
            }
            // Session s1 adds editor to reader, so book-3 and Publisher both become visible.
            using (Act("reader", session: "s1"))
            {
                var books = ((IEnumerable<object>)(await Client.GetByGenericMongoQuery(BookQuery("ItemId", "Publisher"))).Data).Cast<dynamic>().ToList();
                Assert.Equal(new[] { "book-3", "book-2", "book-1" }, books.Select(b => (string)b.ItemId));
                Assert.All(books, b => Assert.NotNull(b.Publisher));
            }
            // Session s2 has no key, so the reader gets the usual two rows.
            using (Act("reader", session: "s2"))
            {
                Assert.Equal(2, ((IEnumerable<object>)(await Client.GetByGenericMongoQuery(BookQuery("ItemId"))).Data).Count());
            }
        }

        [Fact]
        public void Metadata_rules_classify_scalars_collections_nested_and_unsupported_types()
        {
            // A nullable type is named by its underlying type and is neither complex nor a
            // collection.
            var nullable = AttributeDetailsProvider.Get(typeof(int?));
            Assert.Equal(("Int32", false, false), (nullable.ElementTypeName, nullable.IsComplexObject, nullable.IsCollection));
            // A generic list is a collection named by its element type, complex because Menu is a
            // class of its own.
            var menus = AttributeDetailsProvider.Get(typeof(List<Menu>));
            Assert.Equal(("Menu", true, true), (menus.ElementTypeName, menus.IsComplexObject, menus.IsCollection));
            var array = AttributeDetailsProvider.Get(typeof(string[]));
            Assert.Equal(("String", false, true), (array.ElementTypeName, array.IsComplexObject, array.IsCollection));
            // Dictionaries, enums and object are all marked unsupported.
            Assert.True(AttributeDetailsProvider.Get(typeof(Dictionary<string, string>)).NotSupportedType);
            Assert.True(AttributeDetailsProvider.Get(typeof(DayOfWeek)).NotSupportedType);
            Assert.True(AttributeDetailsProvider.Get(typeof(object)).NotSupportedType);
            // A non-generic collection still counts as a collection but is unsupported.
            var untyped = AttributeDetailsProvider.Get(typeof(System.Collections.ArrayList));
            Assert.True(untyped.IsCollection && untyped.NotSupportedType);
            Assert.False(AttributeDetailsProvider.Get(typeof(Restaurant)).NotSupportedType);
        }

        [Fact]
        public void Tag_string_rules()
        {
            // Letters, digits, a hyphen and single inner spaces are accepted.
            var validator = Get<TagValidator>();
            Assert.True(validator.Validate("Sci-Fi 2").IsValid);
            // Each bad tag must give exactly one error.
            string Error(string tag) => validator.Validate(tag).Errors.Single().ErrorMessage;
            Assert.Equal("Tag should not begin with space.", Error(" Fiction"));
            Assert.Equal("Tag should not end with space.", Error("Fiction "));
            Assert.Equal("Redundant Space is no allowed for tag", Error("Sci  Fi"));
            Assert.StartsWith("One ore more invalid character", Error("Sci_Fi"));
            // 33 characters is one over the limit of 32.
            Assert.Equal("Tag Length should not be more than 32.", Error(new string('a', 33)));
        }
    }
}
