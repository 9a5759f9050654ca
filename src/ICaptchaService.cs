/*
 * Produces a Captcha for a throttling purpose; the longer overloads add a user name and then an
 * OAuth bearer token.
 */
namespace Dalsalix.Zalvalor.Infrastructure
{
    using System.Threading.Tasks;

    public interface ICaptchaService
    {
        Task<Captcha> GetCaptchaUriAsync(ThrottlingPurposes purpose);
        Task<Captcha> GetCaptchaUriAsync(ThrottlingPurposes purpose, string userName);
        Task<Captcha> GetCaptchaUriAsync(ThrottlingPurposes purpose, string userName, string oauthBearerToken);
    }
}
