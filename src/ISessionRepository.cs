/*
 * Records refresh tokens in a tenant's database and lists a user's refresh token ids, optionally
 * leaving one session out.
 */
namespace Dalsalix.Zalvalor.Infrastructure
{
    using System;
    using System.Collections.Generic;

    public interface ISessionRepository
    {
        void AddRefreshToken(string databaseName, string refreshTokenId, string clientId, string userId, string ipAddress, DateTime issuedUtc, DateTime expireUtc, string subject);

        IEnumerable<string> GetAllRefreshTokens(string userId);

        /// <summary>
        /// Same listing as GetAllRefreshTokens, but leaves out the entry matching sessionId.
        /// </summary>
        IEnumerable<string> GetAllRefreshTokensForTheUserExcept(string userId, string sessionId);
    }
}
