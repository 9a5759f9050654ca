/*
 * Holds a captcha outcome: whether storing worked, the image address and the answer text.
 */
namespace Dalsalix.Zalvalor.Infrastructure
{
    public class Captcha
    {
        public bool Success { get; set; }
        public string CaptchaUri { get; set; }
        public string CaptchaString { get; set; }
    }
}
