/*
 * Sends messages and checks phone numbers through CM Telecom, using settings from the SmsConfig
 * passed in. Sending goes through the CM.Sms gateway client. Validation posts the trimmed number
 * as JSON to the configured lookup URI with the product token header, and turns a 200 reply into a
 * normalized number plus a validity flag. Both calls block until the remote call finishes.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using CM.Sms;
using Newtonsoft.Json;

namespace Dalsalix.Zalvalor.Infrastructure.SMSServices
{
    public class CmTelecomSmsService : ISmsService
    {
        private readonly SmsConfig smsConfig;

        public CmTelecomSmsService(SmsConfig smsConfig)
        {
            this.smsConfig = smsConfig;
        }

        public SmsServiceClass SmsServiceClass
        {
            get { return SmsServiceClass.CmTelecom; }
        }

        /// <summary>
        /// Returns the gateway's reply string, or the exception's message if sending throws, so
        /// success and failure share one string result.
        /// </summary>
        public string SendSms(ShortMessage shortMessage)
        {
            var gateway = new SmsGatewayClient();
            try
            {
                return gateway.SendSms(smsConfig.SmsSender, shortMessage.DestinationNumber, shortMessage.MessageText);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        public bool TryValidate(string phoneNumber, out string validatedPhoneNumber)
        {
            validatedPhoneNumber = string.Empty;
            // Trimming here means a null number throws NullReferenceException before any request
            // is made.
            phoneNumber = phoneNumber.Trim();

            var requestUrl = string.Format(smsConfig.SmsNumberLookupEndUri, phoneNumber);
            using (var request = new HttpRequestMessage(HttpMethod.Post, requestUrl))
            {
                var reqEntity = new CmTelecomNumberValidationRequest { PhoneNumber = phoneNumber };

                var requestContent = JsonConvert.SerializeObject(reqEntity);
                request.Content = new StringContent(requestContent, Encoding.UTF8, "application/json");
                request.Headers.Add("X-CM-PRODUCTTOKEN", smsConfig.SmsAuthToken);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                using (var httpClient = new HttpClient())
                {
                    var response = httpClient.SendAsync(request).Result;

                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        var responseBody = response.Content.ReadAsStringAsync().Result;

                        var validationResponse = JsonConvert.DeserializeObject<CmTelecomNumberValidationResponse>(responseBody);

                        // The out value is the international format even when valid_number is
                        // false; any status other than 200 leaves it empty and returns false.
                        validatedPhoneNumber = validationResponse.format_international;
                        return validationResponse.valid_number;
                    }
                }
            }

            return false;
        }
    }
}
