/*
 * Tests KeyStore and the Redis client from RedisClientProvider against the key-storage server
 * named in the settings. xUnit builds a new instance for each test, so each test gets its own GUID
 * prefix. Keys from different tests and runs therefore stay apart, and keys left over from earlier
 * runs do not affect the assertions. The expiry test relies on waiting in real time.
 */
using System;
using System.Threading;
using Xunit;

namespace Dalsalix.Zalvalor.Infrastructure.Tests
{
    public class KeyStoreTests
    {
        /// <summary>
        /// The "n" format gives 32 hex digits without dashes, and the colon separates them from the
        /// key name.
        /// </summary>
        private readonly string prefix = Guid.NewGuid().ToString("n") + ":";
        private readonly IRedisClient redis = RedisClientProvider.GetRedisClient(RedisClientProvider.KEY_STORAGE);

        [Fact]
        public void KeyStore_SetsGetsAndRemovesKeys()
        {
            var keyStore = new KeyStore(redis);

            Assert.True(keyStore.AddKey(prefix + "a", "one"));
            Assert.Equal("one", keyStore.GetValue(prefix + "a"));
            Assert.True(keyStore.KeyExists(prefix + "a"));
            Assert.True(keyStore.RemoveKey(prefix + "a"));
            Assert.False(keyStore.KeyExists(prefix + "a"));
            Assert.Null(keyStore.GetValue(prefix + "a"));
        }

        [Fact]
        public void KeysWithExpiry_AreGoneAfterIt()
        {
            // Three keys: a value with a one-second expiry set through KeyStore, a marker set with
            // only a key and an expiry, and a value that lasts sixty seconds.
            Assert.True(new KeyStore(redis).AddKeyWithExprity(prefix + "short", "v", 1));
            Assert.True(redis.AddKeyWithExprity(prefix + "marker", 1));
            Assert.True(redis.AddKeyWithExprity(prefix + "long", "v", 60));

            // The overload that takes only a key is expected to store the value "0".
            Assert.Equal("0", redis.GetValue(prefix + "marker"));
            // 1.6 seconds gives the one-second keys time to expire, while the sixty-second key
            // still has most of its life left.
            Thread.Sleep(1600);
            Assert.False(redis.KeyExists(prefix + "short"));
            Assert.False(redis.KeyExists(prefix + "marker"));
            Assert.True(redis.KeyExists(prefix + "long"));
        }

        [Fact]
        public void Sets_AddListAndRemoveMembers()
        {
            Assert.True(redis.AddmemberToSet(prefix + "set", "x"));
            Assert.True(redis.AddmemberToSet(prefix + "set", "y"));
            // Adding a member that is already there returns false, so the result tells whether the
            // set changed.
            Assert.False(redis.AddmemberToSet(prefix + "set", "x"));
            // Set members come back in no fixed order, so they are sorted before the comparison.
            Assert.Equal(new[] { "x", "y" }, System.Linq.Enumerable.OrderBy(redis.GetSetMembers(prefix + "set"), m => m));
            Assert.True(redis.RemoveMemberFromSet(prefix + "set", "x"));
            Assert.Equal(new[] { "y" }, redis.GetSetMembers(prefix + "set"));
            Assert.True(redis.RemoveSet(prefix + "set"));
            // Once the set is removed, listing its members gives an empty sequence rather than
            // null.
            Assert.Empty(redis.GetSetMembers(prefix + "set"));
        }

        [Fact]
        public void PushThenPop_IsFirstInFirstOut()
        {
            Assert.True(redis.Push(prefix + "list", "first"));
            Assert.True(redis.Push(prefix + "list", "second"));

            Assert.Equal("first", redis.Pop(prefix + "list"));
            Assert.Equal("second", redis.Pop(prefix + "list"));
            // Popping from an empty list returns null.
            Assert.Null(redis.Pop(prefix + "list"));
        }

        [Fact]
        public void GetRedisClient_OtherPurpose_IsNull()
        {
            Assert.IsType<RedisClient>(redis);
            // Only the KEY_STORAGE purpose is expected to give a client. An unknown purpose name
            // gives null instead of throwing.
            Assert.Null(RedisClientProvider.GetRedisClient("CACHE"));
        }
    }
}
