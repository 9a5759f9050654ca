/*
 * Text and destination number handed to ISmsService.SendSms, marked as an IEntity.
 */
using Dalsalix.AppSuite.DataDefination.Core;

namespace Dalsalix.Zalvalor.Infrastructure.SMSServices
{
    public class ShortMessage : IEntity
    {
        public string MessageText { get; set; }

        public string DestinationNumber { get; set; }
    }
}
