using System;
using System.Threading.Tasks;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace Dalsalix.Zalvalor.Infrastructure
{
    /// <summary>
    /// Connects to one queue on the default vhost and port and delivers each message to a listener.
    /// Messages are auto-acknowledged, so a message is removed even if the listener fails.
    /// </summary>
    public class RabbitMqConsumerClient : IDisposable
    {
        private IModel channel;
        private string hostName;
        private string queueName;
        private IConnection rabbitMqConnection;
        private Func<BasicDeliverEventArgs, Task> messageListener;
        private EventingBasicConsumer basicConsumer;

        public RabbitMqConsumerClient(string hostName, string queueName)
        {
            this.hostName = hostName;
            this.queueName = queueName;
            var factory = new ConnectionFactory
                          {
                              HostName = this.hostName,
                              Port = AmqpTcpEndpoint.UseDefaultPort,
                              VirtualHost = "/",
                              ContinuationTimeout = new TimeSpan(0, 0, 2)
                          };
            // The constructor opens the connection and channel and declares the queue, so a broker
            // that can't be reached makes construction throw.
            rabbitMqConnection = factory.CreateConnection();
             channel = rabbitMqConnection.CreateModel();
            // Declared non-durable, non-exclusive and not auto-delete. These arguments have to
            // match any existing declaration of the queue, or the broker refuses it.
            channel.QueueDeclare(this.queueName, false, false, false, null);
            basicConsumer = new EventingBasicConsumer(channel);
        }

        public event EventHandler<ShutdownEventArgs> ConnectionShutdown;
        /// <summary>
        /// Connects the specified host name.
        /// </summary>
        /// <param name="hostName">Name of the host.</param>
        /// <returns>Returns the status of the RabbitMQ connection.</returns>
        public string Connect(string hostName)
        {
            var factory = new ConnectionFactory
                          {
                              HostName = hostName,
                              Port = AmqpTcpEndpoint.UseDefaultPort,
                              VirtualHost = "/",
                              ContinuationTimeout = new TimeSpan(0, 0, 2)
                          };
            try
            {
                // This replaces the connection opened in the constructor without disposing it.
                rabbitMqConnection = factory.CreateConnection();
                rabbitMqConnection.ConnectionShutdown += (sender, e) =>
                {
                    if (ConnectionShutdown != null)
                    {
                        ConnectionShutdown(this, e);
                    }
                };

                if (!rabbitMqConnection.IsOpen)
                {
                    // The return value is an empty string on success, otherwise an error text.
                    // Callers have to check it, since nothing is thrown.
                    return ("Error connecting Rabbit Mq");
                }
                return string.Empty;
            }
            catch (Exception exception)
            {
                return (exception.Message);
            }
        }

        /// <summary>
        /// Bind a listener action to RabbitMQ queue.
        /// </summary>
        /// <param name="queueName">Name of the queue.</param>
        /// <param name="messageListener">The message listener.</param>
        public void AttachMessageListener(string queueName, Func<BasicDeliverEventArgs, Task> messageListener)
        {
            this.messageListener = messageListener;
            // Opens a new channel and consumer, replacing the ones made in the constructor.
            channel.Dispose();
            channel = rabbitMqConnection.CreateModel();
            channel.QueueDeclare(queueName, false, false, false, null);
            basicConsumer = new EventingBasicConsumer(channel);
            basicConsumer.Received += MessageReceived;
            channel.BasicConsume(queueName, true, basicConsumer);
        }

        /// <summary>
        /// Things to do when a message is received in queue.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="BasicDeliverEventArgs"/> instance containing the event data.</param>
        private async void MessageReceived(object sender, BasicDeliverEventArgs e)
        {
            try
            {
                await messageListener(e).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // The message is acknowledged already and is lost; an exception that left this
                // async void handler would end the process.
            }
        }

        /// <summary>
        /// Unbinds a listener action to RabbitMQ queue.
        /// </summary>
        /// <param name="queueName">Name of the queue.</param>
        /// <param name="messageListener">The message listener.</param>
        public void DetachMessageListener(string queueName, Func<BasicDeliverEventArgs, Task> messageListener)
        {
            // Disposes the channel and the connection as well, so this client can't be used again
            // afterwards.
            basicConsumer.Received -= MessageReceived;
            Dispose();
        }

        public void BindListener(EventHandler<BasicDeliverEventArgs> action)
        {
            basicConsumer.Received+=action;
            // Each call starts another consumer on the same queue with auto-ack.
            channel.BasicConsume(queueName, true, basicConsumer);
        }

        public void UnBindListener(EventHandler<BasicDeliverEventArgs> action)
        {
            basicConsumer.Received-=action;
            Dispose();
        }

        #region IDisposable Members

        public void Dispose()
        {
            // Dispose is not idempotent-guarded, so calling Unbind or Detach and then Dispose
            // disposes twice.
            channel.Dispose();
            rabbitMqConnection.Dispose();
        }

        #endregion
    }
}
