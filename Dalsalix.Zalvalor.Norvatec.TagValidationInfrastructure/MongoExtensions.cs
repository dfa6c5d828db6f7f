/*
 * Maps names to MongoDB collections by appending "s": the entity name "Order", a type named Order
 * and the collection name "Order" all resolve to the "Orders" collection. A name that already ends
 * in s still gets another one.
 */
using MongoDB.Bson;
using MongoDB.Driver;

namespace Dalsalix.Zalvalor.Norvatec.TagValidationInfrastructure
{
    public static class MongoExtensions
    {
        public static IMongoCollection<BsonDocument> GetCollection(this IMongoDatabase mongoDbDatabase, string entityName)
        {
            return mongoDbDatabase.GetCollection<BsonDocument>($"{entityName}s");
        }

        public static IMongoCollection<T> GetCollection<T>(this IMongoDatabase mongoDbDatabase)
        {
            return mongoDbDatabase.GetCollection<T>(typeof(T).Name + "s");
        }

        public static IMongoCollection<T> GetCollection<T>(this IMongoDatabase mongoDbDatabase, string collectionName)
        {
            return mongoDbDatabase.GetCollection<T>(collectionName + "s");
        }
    }
}
