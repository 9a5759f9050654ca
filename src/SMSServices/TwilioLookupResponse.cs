/*
 * Twilio lookup reply mapped from snake_case JSON; TwilioSmsService.TryValidate uses only
 * PhoneNumber, and Carrier holds the nested carrier details when the reply includes them.
 */
using Newtonsoft.Json;

namespace Dalsalix.Zalvalor.Infrastructure.SMSServices
{
    public class TwilioLookupResponse
    {
        [JsonProperty("country_code")]
        public string CountryCode { get; set; }

        [JsonProperty("phone_number")]
        public string PhoneNumber { get; set; }

        [JsonProperty("national_format")]
        public string NationalFormat { get; set; }

        [JsonProperty("url")]
        public string RequestUrl { get; set; }

        [JsonProperty("carrier")]
        public Carrier Carrier { get; set; }
    }
}
