/*
 * Number-type flags from a CM Telecom validation reply, nested under its type field. Property
 * names match the JSON keys exactly, so no mapping attributes are needed, and a key that is absent
 * deserializes as false.
 */
namespace Dalsalix.Zalvalor.Infrastructure.SMSServices
{
    public class CmTelecomCarrierTypeResponse
    {
        public bool mobile { get; set; }
        public bool fixed_line { get; set; }
        public bool fixed_line_or_mobile { get; set; }
        public bool voip { get; set; }
        public bool toll_free { get; set; }
        public bool premium_rate { get; set; }
        public bool standard_rate { get; set; }
        public bool shared_cost { get; set; }
        public bool personal { get; set; }
        public bool pager { get; set; }
        public bool voicemail { get; set; }
        public bool shortcode { get; set; }
        public bool emergency { get; set; }
        public bool unknown { get; set; }
    }
}
