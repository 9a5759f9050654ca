/*
 * Hands out IRedisClient instances by purpose; KEY_STORAGE is the only recognized value, and any
 * other, including null, returns null.
 */
using System;
using StackExchange.Redis;

namespace Dalsalix.Zalvalor.Infrastructure
{
    public class RedisClientProvider
    {
        /// <summary>
        /// Lazy defers connecting until the first KEY_STORAGE request, and every later client
        /// reuses that one multiplexer.
        /// </summary>
        private static readonly Lazy<ConnectionMultiplexer> keyStorageConnectionMultiplexer
            = new Lazy<ConnectionMultiplexer>(() =>
            {
                var connectionString = AppConfig.AppSettings.KeyStorageConnectionString;

                return ConnectionMultiplexer.Connect(connectionString);
            });

        public const string KEY_STORAGE = "KEY_STORAGE";

        public static IRedisClient GetRedisClient(string purpose)
        {
            switch (purpose)
            {
                case KEY_STORAGE:
                    return new RedisClient(keyStorageConnectionMultiplexer.Value);
            }

            return null;
        }
    }
}
