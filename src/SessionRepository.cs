/*
 * Records refresh-token sessions as BSON documents in a per-tenant MongoDB collection named
 * Sessions and reads back the refresh token ids belonging to a user. Writes pick the tenant
 * database by name, while reads use the context from the parameterless GetTenantDataContext call.
 * Each query filters on UserId, projects to RefreshTokenId and loads the matching documents into a
 * list before mapping them to strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Driver;

namespace Dalsalix.Zalvalor.Infrastructure
{
    public class SessionRepository : ISessionRepository
    {
        private readonly IZalvalorMongoDbDataContextProvider zalvalorMongoDbDataContextProvider;
        private const string SessionCollectionName = "Sessions";

        public SessionRepository(IZalvalorMongoDbDataContextProvider zalvalorMongoDbDataContextProvider)
        {
            this.zalvalorMongoDbDataContextProvider = zalvalorMongoDbDataContextProvider;
        }

        public void AddRefreshToken(string databaseName, string refreshTokenId, string clientId, string userId,
            string ipAddress, DateTime issuedUtc, DateTime expireUtc, string subject)
        {
            // _id is a fresh GUID string on every call, so it never collides between inserts;
            // Active always starts as true.
            var refreshToken = new BsonDocument
            {
                {"_id", Guid.NewGuid().ToString()},
                {"RefreshTokenId", refreshTokenId},
                {"ClientId", clientId},
                {"UserId", userId},
                {"IpAddress", ipAddress},
                {"IssuedUtc", issuedUtc},
                {"ExpireUtc", expireUtc},
                {"Subject", subject},
                {"Active",  true}
            };

            var tenantDbContext = zalvalorMongoDbDataContextProvider.GetTenantDataContext(databaseName);
            var collection = tenantDbContext.GetCollection<BsonDocument>(SessionCollectionName);

            collection.InsertOne(refreshToken);
        }

        public IEnumerable<string> GetAllRefreshTokens(string userId)
        {
            var collection = zalvalorMongoDbDataContextProvider.GetTenantDataContext().GetCollection<BsonDocument>(SessionCollectionName);

            var filter = Builders<BsonDocument>.Filter.Eq("UserId", userId);

            // ToList runs the query at once; Select then reads RefreshTokenId from each projected
            // document, and AsString throws if that field is not a string. No match gives an empty
            // sequence.
            var tokens =
                collection.Find(filter)
                    .Project(new BsonDocument("RefreshTokenId", 1))
                    .ToList()
                    .Select(r => r["RefreshTokenId"].AsString);

            return tokens;
        }

        public IEnumerable<string> GetAllRefreshTokensForTheUserExcept(string userId, string sessionId)
        {
            var collection = zalvalorMongoDbDataContextProvider.GetTenantDataContext().GetCollection<BsonDocument>(SessionCollectionName); 
            
            var filter = Builders<BsonDocument>.Filter.Eq("UserId", userId);
            // The two filters combine with AND: same user and any refresh token id other than
            // sessionId, so passing one token id lists the user's remaining ones.
            filter &= Builders<BsonDocument>.Filter.Ne("RefreshTokenId", sessionId);

            var tokens =
                collection.Find(filter)
                    .Project(new BsonDocument("RefreshTokenId", 1))
                    .ToList()
                    .Select(r => r["RefreshTokenId"].AsString);

            return tokens;
        }
    }
}
