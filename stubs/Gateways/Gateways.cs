// Stand-ins for the SMS gateways' client libraries (CM.Sms and Twilio's 4.x REST client): a
// message without a sender or number is refused as the gateway would; an accepted one is written
// to standard output instead of being sent.
using System;

namespace CM.Sms
{
    public class SmsGatewayClient
    {
        /// <summary>
        /// Returns the gateway's result text.
        /// </summary>
        public string SendSms(string sender, string number, string text)
        {
            if (string.IsNullOrWhiteSpace(sender) || string.IsNullOrWhiteSpace(number))
                throw new ArgumentException("The sender and the recipient number are required.");

            Console.WriteLine("SMS via CM from {0} to {1}: {2}", sender, number, text);
            return "Accepted";
        }
    }
}

namespace Twilio
{
    public class Message
    {
        public string ErrorMessage { get; set; }
    }

    public class TwilioRestClient
    {
        private readonly string accountSid;

        public TwilioRestClient(string accountSid, string authToken)
        {
            this.accountSid = accountSid;
        }

        public Message SendMessage(string from, string to, string body)
        {
            var message = new Message();
            if (string.IsNullOrWhiteSpace(from) || string.IsNullOrWhiteSpace(to))
                message.ErrorMessage = "A 'From' and a 'To' phone number are required.";
            else
                Console.WriteLine("SMS via Twilio ({0}) from {1} to {2}: {3}", accountSid, from, to, body);
            return message;
        }
    }
}
