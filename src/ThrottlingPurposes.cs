/*
 * Kinds of request that can be throttled; zero, UnSupported, is also the enum default.
 */
namespace Dalsalix.Zalvalor.Infrastructure
{
    public enum ThrottlingPurposes
    {
        UnSupported = 0,
        IncorrectLogIn = 1,
        ForgotPassword = 2,
        Refresh2FaCode = 3,
        AnonymousDictionary = 4
    }
}
