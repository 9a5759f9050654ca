/*
 * JSON body for the CM Telecom number check, sent as {"phonenumber": ...}.
 */
using Newtonsoft.Json;

namespace Dalsalix.Zalvalor.Infrastructure.SMSServices
{
    public class CmTelecomNumberValidationRequest
    {
        [JsonProperty("phonenumber")]
        public string PhoneNumber { get; set; }
    }
}
