/*
 * Turns the given TokenInfo into an encoded OAuth access token string.
 */
namespace Dalsalix.Zalvalor.Infrastructure
{
    public interface IOauthAccessTokenGenerator
    {
        string GenerateAccessToken(TokenInfo tokenInfo);
    }
}
