/*
 * Tests that throttling locks, kept in the Redis-backed key store, carry a retry count and an
 * extra stored value per purpose, and can be updated and released. Each test builds a handler with
 * CreateInline from a tenant, site and user name. It then calls Lock, Retry, UpdateLock and
 * UnLock, checking the state after each step through IsLocked, GetRetryCount and
 * GetAdditionalValue. The third test shows that separate handlers built from the same three values
 * see the same lock.
 */
using System;
using Xunit;

namespace Dalsalix.Zalvalor.Infrastructure.Tests
{
    public class ThrottlingTests
    {
        /// <summary>
        /// xUnit builds a new class instance for every test, so each test gets its own random
        /// tenant and its keys cannot meet locks left by earlier runs.
        /// </summary>
        private readonly string tenant = Guid.NewGuid().ToString("n");
        private readonly IKeyStore keyStore = new KeyStore(RedisClientProvider.GetRedisClient(RedisClientProvider.KEY_STORAGE));

        [Fact]
        public void LockRetryAndUnLock_KeepTheCountAndValue()
        {
            var handler = RequestThrottlingHandler.CreateInline(tenant, "site", "ann", keyStore);

            // Lock starts the retry count at 1.
            handler.Lock(ThrottlingPurposes.IncorrectLogIn, "first");
            Assert.True(handler.IsLocked(ThrottlingPurposes.IncorrectLogIn));
            Assert.Equal(1, handler.GetRetryCount(ThrottlingPurposes.IncorrectLogIn));
            Assert.Equal("first", handler.GetAdditionalValue(ThrottlingPurposes.IncorrectLogIn));

            // A whitespace-only value still counts as a retry but keeps the stored value, which is
            // why "first" survives here.
            handler.Retry(ThrottlingPurposes.IncorrectLogIn, " ");
            Assert.Equal(2, handler.GetRetryCount(ThrottlingPurposes.IncorrectLogIn));
            Assert.Equal("first", handler.GetAdditionalValue(ThrottlingPurposes.IncorrectLogIn));
            handler.Retry(ThrottlingPurposes.IncorrectLogIn, "second");
            Assert.Equal(3, handler.GetRetryCount(ThrottlingPurposes.IncorrectLogIn));
            Assert.Equal("second", handler.GetAdditionalValue(ThrottlingPurposes.IncorrectLogIn));
            // Locks are per purpose, so locking IncorrectLogIn leaves ForgotPassword untouched.
            Assert.False(handler.IsLocked(ThrottlingPurposes.ForgotPassword));

            handler.UnLock(ThrottlingPurposes.IncorrectLogIn);
            Assert.False(handler.IsLocked(ThrottlingPurposes.IncorrectLogIn));
            // Unlocking also clears the count back to 0.
            Assert.Equal(0, handler.GetRetryCount(ThrottlingPurposes.IncorrectLogIn));
        }

        [Fact]
        public void UpdateLock_ChangesAKnownLockOnly()
        {
            var handler = RequestThrottlingHandler.CreateInline(tenant, "site", "ann", keyStore);
            // This overload takes an extra key; its return value is a lock id that can be used on
            // its own.
            var lockId = handler.Lock(ThrottlingPurposes.Refresh2FaCode, "bob", "code-1");

            Assert.True(handler.IsLocked(lockId));
            Assert.True(handler.IsLocked(ThrottlingPurposes.Refresh2FaCode, "bob"));
            // A lock taken with an extra key is separate from the purpose-only lock.
            Assert.False(handler.IsLocked(ThrottlingPurposes.Refresh2FaCode));
            Assert.True(handler.UpdateLock(lockId, "code-2"));
            Assert.Equal("code-2", handler.GetAdditionalValue(ThrottlingPurposes.Refresh2FaCode, "bob"));
            // UpdateLock counts as a retry, raising the count from 1 to 2.
            Assert.Equal(2, handler.GetRetryCount(ThrottlingPurposes.Refresh2FaCode, "bob"));
            Assert.Equal(lockId, handler.Retry(ThrottlingPurposes.Refresh2FaCode, "bob", string.Empty));
            // An id that was never issued makes UpdateLock return false and change nothing.
            Assert.False(handler.UpdateLock(Guid.NewGuid().ToString("n"), "x"));

            handler.UnLock(ThrottlingPurposes.Refresh2FaCode, "bob");
            Assert.False(handler.IsLocked(lockId));
        }

        [Fact]
        public void CreateInline_SharesTheLockOfTheSameTenantSiteAndUser()
        {
            RequestThrottlingHandler.CreateInline(tenant, "site", "ann", keyStore).Lock(ThrottlingPurposes.ForgotPassword, string.Empty);

            // A new handler with the same tenant, site and user finds the lock; changing the user
            // or the site does not.
            Assert.True(RequestThrottlingHandler.CreateInline(tenant, "site", "ann", keyStore).IsLocked(ThrottlingPurposes.ForgotPassword));
            Assert.False(RequestThrottlingHandler.CreateInline(tenant, "site", "bob", keyStore).IsLocked(ThrottlingPurposes.ForgotPassword));
            Assert.False(RequestThrottlingHandler.CreateInline(tenant, "other", "ann", keyStore).IsLocked(ThrottlingPurposes.ForgotPassword));
        }
    }
}
