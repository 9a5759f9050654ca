/*
 * Tests the SMS services, including their number lookups, which go to the outside-services server
 * that TestServers starts on a local port. The two configs point their lookup endpoints at that
 * server: one as a fixed URI, the other as a format string with the number put in at {0}. The
 * factory test resolves the service through a container that holds the tenant repository. The
 * other tests build the services directly.
 */
using System;
using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;
using Dalsalix.Zalvalor.Infrastructure.SMSServices;
using Xunit;

namespace Dalsalix.Zalvalor.Infrastructure.Tests
{
    public class SmsTests
    {
        private static readonly SmsConfig Cm = new SmsConfig
        {
            SmsServiceVendor = "CmTelecom", SmsAuthToken = "product-token", SmsSender = "Zalvalor",
            SmsNumberLookupEndUri = "http://localhost:9001/cm/numbervalidation"
        };

        /// <summary>
        /// {0} in the lookup URI is filled with the number being checked.
        /// </summary>
        private static readonly SmsConfig Twilio = new SmsConfig
        {
            SmsServiceVendor = "Twilio", SmsAccountId = "AC1", SmsAuthToken = "secret", SmsSender = "+4500000000",
            SmsNumberLookupEndUri = "http://localhost:9001/twilio/PhoneNumbers/{0}"
        };

        private readonly ShortMessage message = new ShortMessage { DestinationNumber = "+4512345678", MessageText = "Your code is 12345" };

        public SmsTests()
        {
            // The constructor runs before every test, but Start is backed by a Lazy, so the
            // servers only start once.
            TestServers.Start();
        }

        [Fact]
        public void Factory_GivesTheCmServiceThatSends()
        {
            var container = TestServers.NewContainer();
            // The tenant repository is registered as a singleton so the factory's container can
            // resolve it.
            container.RegisterSingleton(() => TenantRepository.Current);

            var service = new SmsServiceFactory(container).GetService();

            Assert.IsType<CmTelecomSmsService>(service);
            // A bare Tenant with no settings is expected to map to the same service class that the
            // factory returned.
            Assert.Equal(SmsServiceClass.CmTelecom, SmsServiceFactory.GetServiceForTenant(new Tenant()).SmsServiceClass);
            Assert.Equal("Accepted", service.SendSms(message));
        }

        [Fact]
        public void SendSms_ReportsTheGatewaysRefusal()
        {
            // Refusals come back as text instead of an exception. An empty config has no sender,
            // and a message with no destination has no recipient. A full config and message give
            // null from the second vendor.
            Assert.Equal("The sender and the recipient number are required.",
                new CmTelecomSmsService(new SmsConfig()).SendSms(message));
            Assert.Null(new TwilioSmsService(Twilio).SendSms(message));
            Assert.Equal("A 'From' and a 'To' phone number are required.",
                new TwilioSmsService(Twilio).SendSms(new ShortMessage { MessageText = "x" }));
        }

        [Fact]
        public void TryValidate_AsksTheVendorsLookup()
        {
            string validated;
            // Surrounding spaces are trimmed and a plus is added in front, so " 4512345678 "
            // validates as +4512345678.
            Assert.True(new CmTelecomSmsService(Cm).TryValidate(" 4512345678 ", out validated));
            Assert.Equal("+4512345678", validated);
            Assert.False(new CmTelecomSmsService(Cm).TryValidate("12-34", out validated));
            // With the lookup URI set but no token or sender, the lookup fails. The out value is
            // then an empty string, not null.
            Assert.False(new CmTelecomSmsService(new SmsConfig { SmsNumberLookupEndUri = Cm.SmsNumberLookupEndUri }).TryValidate("4512345678", out validated));
            Assert.Equal(string.Empty, validated);

            Assert.True(new TwilioSmsService(Twilio).TryValidate("+4512345678", out validated));
            Assert.Equal("+4512345678", validated);
            Assert.False(new TwilioSmsService(Twilio).TryValidate("12-34", out validated));
            Assert.Equal(string.Empty, validated);
        }

        [Fact]
        public void NullSmsService_Throws()
        {
            string validated;
            Assert.Throws<NotImplementedException>(() => new NullSmsService().SendSms(message));
            Assert.Throws<NotImplementedException>(() => new NullSmsService().TryValidate("4512345678", out validated));
        }
    }
}
