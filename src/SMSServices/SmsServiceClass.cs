/*
 * Vendor kinds; SmsServiceFactory matches config vendor strings to these names.
 */
namespace Dalsalix.Zalvalor.Infrastructure.SMSServices
{
    public enum SmsServiceClass
    {
        NullService,
        CmTelecom,
        Twilio
    }
}
