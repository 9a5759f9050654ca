/*
 * Wraps a shared StackExchange.Redis ConnectionMultiplexer with string, set and list operations.
 * Every method fetches the database object from the multiplexer and issues a single command,
 * returning the library's result as bool or string. Push appends at the right and Pop takes from
 * the left, so together they act as a first-in, first-out queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using StackExchange.Redis;

namespace Dalsalix.Zalvalor.Infrastructure
{
    public class RedisClient : IRedisClient
    {
        private readonly ConnectionMultiplexer connectionMultiplexer;

        public RedisClient(ConnectionMultiplexer connectionMultiplexer)
        {
            this.connectionMultiplexer = connectionMultiplexer;
        }

        public bool AddKey(string key, string value)
        {
            return this.connectionMultiplexer.GetDatabase().StringSet(key, value);
        }

        /// <summary>
        /// Stores the number 0 as the value, so the key serves only as a marker that lapses after
        /// sessionLifeSpan seconds.
        /// </summary>
        public bool AddKeyWithExprity(string key, int sessionLifeSpan)
        {
            return this.connectionMultiplexer.GetDatabase().StringSet(key, 0, TimeSpan.FromSeconds(sessionLifeSpan));
        }

        /// <summary>
        /// The value and its expiry, keyLifeSpan seconds from now, are written in one command, so
        /// the key never exists without expiry. Each call replaces any earlier value and expiry.
        /// </summary>
        public bool AddKeyWithExprity(string key, string value, long keyLifeSpan)
        {
            return this.connectionMultiplexer.GetDatabase().StringSet(key, value, TimeSpan.FromSeconds(keyLifeSpan));
        }

        /// <summary>
        /// SetAdd returns false when the member is already present, since a set holds no
        /// duplicates.
        /// </summary>
        public bool AddmemberToSet(string setKey, string member)
        {
            return this.connectionMultiplexer.GetDatabase().SetAdd(setKey, member);
        }

        public IEnumerable<string> GetSetMembers(string setKey)
        {
            var redisValues = this.connectionMultiplexer.GetDatabase().SetMembers(setKey);

            return redisValues.Select(sm => sm.ToString());
        }

        public string GetValue(string key)
        {
            // A missing key comes back as a null RedisValue, which the cast turns into a null
            // string.
            return (string) this.connectionMultiplexer.GetDatabase().StringGet(key);
        }

        public bool KeyExists(string key)
        {
           return  this.connectionMultiplexer.GetDatabase().KeyExists(key);
        }

        /// <summary>
        /// An empty or missing list likewise yields null.
        /// </summary>
        public string Pop(string key)
        {
            return (string)this.connectionMultiplexer.GetDatabase().ListLeftPop(key);
        }

        /// <summary>
        /// ListRightPush returns the list length after the push, which is at least 1 once the item
        /// is added.
        /// </summary>
        public bool Push(string key, string item)
        {
            return this.connectionMultiplexer.GetDatabase().ListRightPush(key, item) > 0;
        }

        public bool RemoveKey(string key)
        {
            return this.connectionMultiplexer.GetDatabase().KeyDelete(key);
        }

        public bool RemoveMemberFromSet(string setKey, string member)
        {
            return this.connectionMultiplexer.GetDatabase().SetRemove(setKey, member);
        }

        public bool RemoveSet(string setKey)
        {
            return this.connectionMultiplexer.GetDatabase().KeyDelete(setKey);
        }
    }
}
