/*
 * Fallback service that SmsServiceFactory chooses for vendors without their own class; it reports
 * NullService, and both SendSms and TryValidate throw NotImplementedException if called.
 */
using System;

namespace Dalsalix.Zalvalor.Infrastructure.SMSServices
{
    public class NullSmsService : ISmsService
    {
        public SmsServiceClass SmsServiceClass
        {
            get { return SmsServiceClass.NullService; }
        }

        public string SendSms(ShortMessage shortMessage)
        {
            throw new NotImplementedException();
        }

        public bool TryValidate(string phoneNumber, out string validatedPhoneNumber)
        {
            throw new NotImplementedException();
        }
    }
}
