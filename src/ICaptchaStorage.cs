/*
 * Stores a captcha image stream under an id and later returns a URI for it by that same id; each
 * operation has an overload that also carries an OAuth bearer token.
 */
namespace Dalsalix.Zalvalor.Infrastructure
{
    using System.IO;
    using System.Threading.Tasks;

    public interface ICaptchaStorage
    {
        Task<bool> UploadCaptcha(string captchaId, Stream captchaStream);
        Task<string> GetCaptchaUri(string captchaId);
        Task<bool> UploadCaptcha(string captchaId, Stream captchaStream, string oauthBearerToken);
        Task<string> GetCaptchaUri(string captchaId, string oauthBearerToken);
    }
}
