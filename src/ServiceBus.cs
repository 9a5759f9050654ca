/*
 * Publishes objects as UTF-8 JSON to a named RabbitMQ queue, opening and closing a new connection
 * and channel for each message.
 */
using System.Text;
using RabbitMQ.Client;
using Newtonsoft.Json;

namespace Dalsalix.Zalvalor.Infrastructure
{
    public class ServiceBus : IServiceBus
    {
        readonly string hostname;

        public ServiceBus(string hostName)
        {
            this.hostname = hostName;
        }

        public void Publish(string queueName, object message)
        {
            var connectionFactory = new ConnectionFactory
            {
                HostName = hostname,
                Port = AmqpTcpEndpoint.UseDefaultPort,
                VirtualHost = "/",
            };

            using (var conn = connectionFactory.CreateConnection())
            {
                using (var channel = conn.CreateModel())
                {
                    // Declaring is idempotent when the queue already exists with the same
                    // settings. The queue is non-durable, and with null properties the message is
                    // not marked persistent.
                    channel.QueueDeclare(queue: queueName, durable: false, exclusive: false, autoDelete: false, arguments: null);

                    var msg = JsonConvert.SerializeObject(message);
                    var body = Encoding.UTF8.GetBytes(msg);

                    // The empty exchange name means the default exchange, which routes by queue
                    // name.
                    channel.BasicPublish(exchange: string.Empty, routingKey: queueName, basicProperties: null, body: body);
                }

                conn.Close();
            }
        }
    }
}
