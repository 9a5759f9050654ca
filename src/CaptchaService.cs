/*
 * Builds a captcha challenge. A short random answer string is rendered to an image stream by the
 * generator. The stream is stored under a fresh key, and the stored image's address is then
 * fetched with that key. The result is a Captcha whose Success is false, with an empty address,
 * when the upload reports failure. The three-argument overload passes an OAuth bearer token
 * through to both storage calls.
 */
using System.IO;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.Infrastructure
{
    public class CaptchaService: ICaptchaService
    {
        private readonly ICaptchaStorage captchaStorage;
        private readonly ICaptchaGenerator captchaGenerator;

        public CaptchaService(ICaptchaStorage captchaStorage, ICaptchaGenerator captchaGenerator)
        {
            this.captchaStorage = captchaStorage;
            this.captchaGenerator = captchaGenerator;
        }

        /// <summary>
        /// Delegates with an empty user name.
        /// </summary>
        public async Task<Captcha> GetCaptchaUriAsync(ThrottlingPurposes purpose)
        {
            return await GetCaptchaUriAsync(purpose, string.Empty);
        }

        public async Task<Captcha> GetCaptchaUriAsync(ThrottlingPurposes purpose, string userName)
        {
            // The "n" format gives 32 hex digits with no hyphens, so each call stores its image
            // under a new key and never overwrites an earlier captcha.
            var imageBlobKey = System.Guid.NewGuid().ToString("n");
            // GetRandomFileName returns an 8.3 name of lowercase letters and digits, so the first
            // four characters are always letters or digits, such as "x3kq", and never the dot.
            var captchaString = System.IO.Path.GetRandomFileName().Substring(0, 4);
            var stream = this.captchaGenerator.Generate(captchaString);
            var isUploaded = await this.captchaStorage.UploadCaptcha(imageBlobKey, stream);
            // On a failed upload no address is requested, and CaptchaString is left unset (null),
            // unlike the token overload, which sets it to empty.
            if (!isUploaded)
            {
                return new Captcha() { CaptchaUri = string.Empty, Success = false };
            }

            // The address is looked up only after the upload succeeded, using the same key it was
            // stored under.
            var captchaUri = await this.captchaStorage.GetCaptchaUri(imageBlobKey);

            var captcha = new Captcha
                            {
                                CaptchaUri = captchaUri,
                                Success = true,
                                CaptchaString = captchaString

                            };

            return captcha;
        }


        public async Task<Captcha> GetCaptchaUriAsync(ThrottlingPurposes purpose, string userName, string oauthBearerToken)
        {
            var imageBlobKey = System.Guid.NewGuid().ToString("n");
            var captchaString = System.IO.Path.GetRandomFileName().Substring(0, 4);
            var stream = this.captchaGenerator.Generate(captchaString);
            // The same bearer token is used here and for the address lookup below, so both storage
            // calls run under one credential.
            var isUploaded = await this.captchaStorage.UploadCaptcha(imageBlobKey, stream, oauthBearerToken);
            if (!isUploaded)
            {
                return new Captcha() { CaptchaUri = string.Empty, Success = false, CaptchaString = string.Empty};
            }

            var captchaUri = await this.captchaStorage.GetCaptchaUri(imageBlobKey, oauthBearerToken);

            var captcha = new Captcha
                            {
                                CaptchaUri = captchaUri,
                                Success = true,
                                CaptchaString = captchaString

                            };

            return captcha;
        }
    }
}
