/*
 * Deserialized CM Telecom validation reply. CmTelecomSmsService.TryValidate reads only
 * format_international, as the normalized number, and valid_number, as its result; the lowercase
 * names match the JSON keys without attributes.
 */
using System.Collections.Generic;

namespace Dalsalix.Zalvalor.Infrastructure.SMSServices
{
    public class CmTelecomNumberValidationResponse
    {
        public string carrier { get; set; }
        public int country_code { get; set; }
        public string country_iso { get; set; }
        public string format_e164 { get; set; }
        public string format_international { get; set; }
        public string format_national { get; set; }
        public string region { get; set; }
        public string region_code { get; set; }
        public List<string> timezone { get; set; }
        public CmTelecomCarrierTypeResponse type { get; set; }
        public bool valid_number { get; set; }
    }
}
