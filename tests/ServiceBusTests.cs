/*
 * Tests publishing with ServiceBus and consuming with RabbitMqConsumerClient against the broker at
 * the configured RabbitMQ host. Each test uses a fresh queue name. A delivery is detected through
 * a TaskCompletionSource that the listener completes, and the tests wait at most ten seconds for
 * it. ConsumerCount asks the broker over its own short-lived connection how many consumers the
 * queue has. This shows whether detaching or unbinding really removed the listener's consumer.
 */
using System;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using Xunit;

namespace Dalsalix.Zalvalor.Infrastructure.Tests
{
    public class ServiceBusTests
    {
        private readonly string queue = "test-" + Guid.NewGuid().ToString("n");
        private readonly string host = AppConfig.AppSettings.RabbitMqHost;

        /// <summary>
        /// QueueDeclarePassive inspects a queue that already exists without creating it, and the
        /// channel throws if the queue is absent.
        /// </summary>
        private uint ConsumerCount()
        {
            using (var connection = new ConnectionFactory { HostName = host }.CreateConnection())
            using (var channel = connection.CreateModel())
            {
                return channel.QueueDeclarePassive(queue).ConsumerCount;
            }
        }

        [Fact]
        public void Publish_ReachesTheAttachedListener()
        {
            var received = new TaskCompletionSource<string>();
            var consumer = new RabbitMqConsumerClient(host, queue);
            Func<BasicDeliverEventArgs, Task> listener = e =>
            {
                // TrySetResult lets a second delivery arrive without throwing; only the first body
                // is kept.
                received.TrySetResult(Encoding.UTF8.GetString(e.Body.ToArray()));
                return Task.FromResult(0);
            };
            consumer.AttachMessageListener(queue, listener);

            // The anonymous object is expected to arrive as JSON with its properties in declared
            // order, as the assertions below check.
            new ServiceBus(host).Publish(queue, new { To = "+4512345678", Text = "hello" });

            Assert.True(received.Task.Wait(TimeSpan.FromSeconds(10)));
            Assert.Equal("{\"To\":\"+4512345678\",\"Text\":\"hello\"}", received.Task.Result);
            // The queue has exactly one consumer while the listener is attached and none after it
            // is detached. So detaching with the same delegate cancels the consumer on the broker.
            Assert.Equal(1u, ConsumerCount());
            consumer.DetachMessageListener(queue, listener);
            Assert.Equal(0u, ConsumerCount());
        }

        [Fact]
        public void BindListener_ReceivesUntilUnBound()
        {
            var received = new TaskCompletionSource<string>();
            var consumer = new RabbitMqConsumerClient(host, queue);
            EventHandler<BasicDeliverEventArgs> listener = (sender, e) => received.TrySetResult(Encoding.UTF8.GetString(e.Body.ToArray()));
            consumer.BindListener(listener);

            new ServiceBus(host).Publish(queue, "mail");

            Assert.True(received.Task.Wait(TimeSpan.FromSeconds(10)));
            // A plain string is serialized too, so the body arrives wrapped in JSON quotes.
            Assert.Equal("\"mail\"", received.Task.Result);
            consumer.UnBindListener(listener);
            Assert.Equal(0u, ConsumerCount());
        }

        [Fact]
        public void Connect_OnALiveBroker_ReturnsEmpty()
        {
            var consumer = new RabbitMqConsumerClient(host, queue);
            // Connect leaves the constructor's connection open; the test closes it, or it keeps the
            // test process from ending.
            var first = (IConnection)typeof(RabbitMqConsumerClient).GetField("rabbitMqConnection", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(consumer);

            // An empty string means the connection worked. Dispose then releases whatever the
            // client holds at that point.
            Assert.Equal(string.Empty, consumer.Connect(host));
            consumer.Dispose();
            first.Dispose();
        }
    }
}
