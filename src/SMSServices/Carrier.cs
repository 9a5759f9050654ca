/*
 * Carrier section of a Twilio lookup reply, mapped by Newtonsoft.Json from snake_case keys such as
 * mobile_country_code onto PascalCase properties; every value is kept as a string.
 */
using Newtonsoft.Json;

namespace Dalsalix.Zalvalor.Infrastructure.SMSServices
{
    public class Carrier
    {
        [JsonProperty("type")]
        public string PhoneType { get; set; }

        [JsonProperty("error_code")]
        public string ErrorCode { get; set; }

        [JsonProperty("mobile_network_code")]
        public string MobileNetworkCode { get; set; }

        [JsonProperty("mobile_country_code")]
        public string MobileCountryCode { get; set; }

        [JsonProperty("name")]
        public string NetworkName { get; set; }
    }
}
