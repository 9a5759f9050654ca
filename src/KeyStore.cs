/*
 * Exposes key-value storage by forwarding every call unchanged to the injected IRedisClient,
 * adding no logic of its own, so results and behaviour on missing keys are whatever that client
 * returns.
 */
namespace Dalsalix.Zalvalor.Infrastructure
{
    public class KeyStore : IKeyStore
    {
        private readonly IRedisClient redisClient;

        public KeyStore(IRedisClient redisClient)
        {
            this.redisClient = redisClient;
        }

        public bool AddKey(string key, string value)
        {
            return this.redisClient.AddKey(key, value);
        }

        /// <summary>
        /// keyLifeSpan is passed through as is; RedisClient reads it as seconds.
        /// </summary>
        public bool AddKeyWithExprity(string key, string value, long keyLifeSpan)
        {
            return this.redisClient.AddKeyWithExprity(key, value, keyLifeSpan);
        }

        public string GetValue(string key)
        {
            return this.redisClient.GetValue(key);
        }

        public bool KeyExists(string key)
        {
            return this.redisClient.KeyExists(key);
        }

        public bool RemoveKey(string key)
        {
            return this.redisClient.RemoveKey(key);
        }
    }
}
