/*
 * Sends any message object to a queue named by the caller.
 */
namespace Dalsalix.Zalvalor.Infrastructure
{
    public interface IServiceBus
    {
        /// <summary>
        /// Publish a message to a service queue.
        /// </summary>
        void Publish(string queueName, object message);
    }
}
