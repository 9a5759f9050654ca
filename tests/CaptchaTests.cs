/*
 * Tests the captcha service against one in-memory object that plays both the image generator and
 * the storage, so each uploaded captcha can be read back by id and compared with the text the
 * service returned. One test calls all three GetCaptchaUriAsync overloads and checks that each
 * stored the same four characters it reported. The other sets Refuse so every upload fails, and
 * pins the failure result of the overloads with and without a token.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Dalsalix.Zalvalor.Infrastructure.Tests
{
    /// <summary>
    /// A caller's captcha parts: the image is the text's bytes, kept in memory.
    /// </summary>
    public class MemoryCaptchaStore : ICaptchaGenerator, ICaptchaStorage
    {
        public Dictionary<string, string> Images { get; } = new Dictionary<string, string>();
        public bool Refuse { get; set; }
        public string LastToken { get; private set; }

        public Stream Generate(string captchaString) => new MemoryStream(Encoding.UTF8.GetBytes(captchaString));

        public Task<bool> UploadCaptcha(string captchaId, Stream captchaStream) => UploadCaptcha(captchaId, captchaStream, null);

        /// <summary>
        /// The token is recorded on every call, refused or not, and the two-argument overload
        /// records null.
        /// </summary>
        public Task<bool> UploadCaptcha(string captchaId, Stream captchaStream, string oauthBearerToken)
        {
            LastToken = oauthBearerToken;
            // With Refuse set nothing is stored and the upload reports false.
            if (!Refuse)
                Images[captchaId] = new StreamReader(captchaStream).ReadToEnd();
            return Task.FromResult(!Refuse);
        }

        public Task<string> GetCaptchaUri(string captchaId) => GetCaptchaUri(captchaId, null);

        /// <summary>
        /// The URI is a fixed prefix plus the id, which the first test strips off to look up the
        /// stored text.
        /// </summary>
        public Task<string> GetCaptchaUri(string captchaId, string oauthBearerToken) => Task.FromResult("http://storage/captcha/" + captchaId);
    }

    public class CaptchaTests
    {
        /// <summary>
        /// xUnit builds a new test class instance for each test, so Refuse and Images never carry
        /// over between the tests.
        /// </summary>
        private readonly MemoryCaptchaStore store = new MemoryCaptchaStore();

        [Fact]
        public async Task GetCaptchaUriAsync_StoresTheImageOfAFourCharacterString()
        {
            var service = new CaptchaService(store, store);

            foreach (var captcha in new[]
            {
                await service.GetCaptchaUriAsync(ThrottlingPurposes.IncorrectLogIn),
                await service.GetCaptchaUriAsync(ThrottlingPurposes.IncorrectLogIn, "ann"),
                await service.GetCaptchaUriAsync(ThrottlingPurposes.IncorrectLogIn, "ann", "token-1")
            })
            {
                Assert.True(captcha.Success);
                Assert.Equal(4, captcha.CaptchaString.Length);
                var id = captcha.CaptchaUri.Substring("http://storage/captcha/".Length);
                Assert.Equal(captcha.CaptchaString, store.Images[id]);
            }
            // Only the third call passes a token, so a LastToken of token-1 shows that this
            // overload forwards it to storage.
            Assert.Equal("token-1", store.LastToken);
        }

        [Fact]
        public async Task GetCaptchaUriAsync_FailedUpload_IsNoSuccess()
        {
            store.Refuse = true;
            var service = new CaptchaService(store, store);

            var plain = await service.GetCaptchaUriAsync(ThrottlingPurposes.ForgotPassword, "ann");
            var withToken = await service.GetCaptchaUriAsync(ThrottlingPurposes.ForgotPassword, "ann", "token-1");

            // The overloads fail in different shapes: without a token the URI is empty and
            // CaptchaString is null, while with a token CaptchaString is the empty string.
            Assert.False(plain.Success);
            Assert.Equal(string.Empty, plain.CaptchaUri);
            Assert.Null(plain.CaptchaString);
            Assert.False(withToken.Success);
            Assert.Equal(string.Empty, withToken.CaptchaString);
        }
    }
}
