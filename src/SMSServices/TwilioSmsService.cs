/*
 * Sends messages and looks up phone numbers through Twilio with the account id and auth token from
 * SmsConfig. SendSms uses the Twilio REST client. TryValidate issues a blocking GET to the
 * configured lookup URI with the number filled in and Basic credentials, and on a 200 reply takes
 * the number from the parsed body.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Twilio;

namespace Dalsalix.Zalvalor.Infrastructure.SMSServices
{
    public class TwilioSmsService : ISmsService
    {
        private readonly SmsConfig smsConfig;

        public TwilioSmsService(SmsConfig smsConfig)
        {
            this.smsConfig = smsConfig;
        }

        public SmsServiceClass SmsServiceClass
        {
            get { return SmsServiceClass.Twilio; }
        }

        public string SendSms(ShortMessage shortMessage)
        {
            var client = new TwilioRestClient(smsConfig.SmsAccountId, smsConfig.SmsAuthToken);

            try
            {
                var result = client.SendMessage(smsConfig.SmsSender, shortMessage.DestinationNumber, shortMessage.MessageText);

                // Returns the message's ErrorMessage, or the exception's message when the client
                // throws.
                return result.ErrorMessage;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        public bool TryValidate(string phoneNumber, out string validatedPhoneNumber)
        {
            validatedPhoneNumber = string.Empty;

            phoneNumber = phoneNumber.Trim();

            // Basic credentials are base64 of "AccountId:AuthToken" in ASCII; for id abc and token
            // xyz the header is "Basic YWJjOnh5eg==".
            var authValue = string.Format("Basic {0}", Convert.ToBase64String(Encoding.ASCII.GetBytes(string.Format("{0}:{1}", smsConfig.SmsAccountId, smsConfig.SmsAuthToken))));
            var requestUrl = string.Format(smsConfig.SmsNumberLookupEndUri, phoneNumber);

            using (var request = new HttpRequestMessage(HttpMethod.Get, requestUrl))
            {
                request.Headers.Add("Type", "carrier");
                request.Headers.Add("Authorization", authValue);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                using (var httpClient = new HttpClient())
                {
                    var response = httpClient.SendAsync(request).Result;

                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        var responseBody = response.Content.ReadAsStringAsync().Result;

                        var validationResponse = JsonConvert.DeserializeObject<TwilioLookupResponse>(responseBody);

                        validatedPhoneNumber = validationResponse.PhoneNumber;
                        // Any 200 reply counts as valid, with the out value set to the body's
                        // phone_number; other statuses return false with an empty out value.
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
