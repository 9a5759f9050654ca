/*
 * Vendor settings; SmsServiceVendor must spell a SmsServiceClass member, and the lookup URI takes
 * the number at any {0}.
 */
namespace Dalsalix.Zalvalor.Infrastructure.SMSServices
{
    public class SmsConfig
    {
        public string SmsServiceVendor { get; set; }
        public string SmsAuthToken { get; set; }
        public string SmsAccountId { get; set; }
        public string SmsSender { get; set; }

        public string SmsNumberLookupEndUri { get; set; }
    }
}
