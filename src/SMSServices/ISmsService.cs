/*
 * Vendor-neutral contract for sending a short message and normalizing a phone number.
 */
namespace Dalsalix.Zalvalor.Infrastructure.SMSServices
{
    public interface ISmsService
    {
        SmsServiceClass SmsServiceClass { get; }

        string SendSms(ShortMessage shortMessage);

        bool TryValidate(string phoneNumber, out string validatedPhoneNumber);
    }
}
