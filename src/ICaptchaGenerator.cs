/*
 * Renders the given captcha text into an image returned as a stream.
 */
namespace Dalsalix.Zalvalor.Infrastructure
{
    using System.Drawing.Imaging;
    using System.IO;

    public interface ICaptchaGenerator
    {
        Stream Generate(string captchaString);
    }

}
