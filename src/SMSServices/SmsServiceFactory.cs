/*
 * Chooses the SMS vendor implementation. GetService resolves the security context provider and
 * tenant repository from the SimpleInjector container on each call, looks up the caller's tenant,
 * then builds an SmsConfig and passes it to CreateService. GetServiceForTenant builds the same
 * config without the container. CreateService maps the config's vendor string to a concrete
 * ISmsService.
 */
using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;
using SimpleInjector;

namespace Dalsalix.Zalvalor.Infrastructure.SMSServices
{
    public class SmsServiceFactory : ISmsServiceFactory
    {
        private readonly Container container;

        public SmsServiceFactory(Container container)
        {
            this.container = container;
        }

        public ISmsService GetService()
        {
            // Resolved inside GetService rather than in the constructor, so the security context
            // is read at the time the service is requested.
            var securityContextProvider = container.GetInstance<ISecurityContextProvider>();
            var securityContext = securityContextProvider.GetSecurityContext();

            var tenantRepository = container.GetInstance<ITenantRepository>();
            var tenant = tenantRepository.GetTenantByID(securityContext.TenantId);
            var smsConfig = new SmsConfig
            {
                SmsAccountId = "YOUR_ACCOUNT_ID",
                SmsAuthToken = "YOUR_AUTH_TOKEN",
                SmsNumberLookupEndUri = "https://api.cmtelecom.com/v1.1/numbervalidation",
                SmsSender = "000000000000000",
                SmsServiceVendor = "CmTelecom"
            };

            return CreateService(smsConfig);
        }

        public static ISmsService GetServiceForTenant(Tenant tenant)
        {
            var smsConfig = new SmsConfig
            {
                SmsAccountId = "YOUR_ACCOUNT_ID",
                SmsAuthToken = "YOUR_AUTH_TOKEN",
                SmsNumberLookupEndUri = "https://api.cmtelecom.com/v1.1/numbervalidation",
                SmsSender = "000000000000000",
                SmsServiceVendor = "CmTelecom"
            };

            return CreateService(smsConfig);
        }

        private static ISmsService CreateService(SmsConfig smsConfig)
        {
            // Enum.Parse is case-sensitive and throws ArgumentException on an unknown name, so a
            // vendor of "cmtelecom" fails while "Twilio" gives Twilio.
            var smsServiceClass = (SmsServiceClass)(System.Enum.Parse(typeof(SmsServiceClass), smsConfig.SmsServiceVendor));

            switch (smsServiceClass)
            {
                case SmsServiceClass.CmTelecom:
                    return new CmTelecomSmsService(smsConfig);

                case SmsServiceClass.Twilio:
                    return new TwilioSmsService(smsConfig);

                // NullService, and any numeric vendor string outside the named members, lands
                // here.
                default:
                    return new NullSmsService();
            }
        }
    }
}
