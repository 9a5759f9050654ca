/*
 * Keeps per-session throttling records in a key store. Each record is keyed by an MD5 hex digest
 * of tenant, site, session, purpose and user name, and holds a serialized SecurityLock with a
 * retry count and an optional extra value. Lock writes a fresh record, while Retry and UpdateLock
 * read the record, raise its count and write it back. Every write sets the configured expiry
 * again. IsLocked tests whether the key exists and UnLock removes it. Retry, GetRetryCount and
 * GetAdditionalValue read the stored record without checking that the key exists, so they rely on
 * a record written by Lock that has not yet expired.
 */
using System;
using System.Security.Cryptography;
using System.Text;

using MongoDB.Bson;

namespace Dalsalix.Zalvalor.Infrastructure
{
    public class RequestThrottlingHandler : IRequestThrottlingHandler
    {
        /// <summary>
        /// Five hyphen-joined parts: tenant, site, session, purpose, user, in that order; the
        /// joined text is hashed before use as a key.
        /// </summary>
        private const string LOCK_ID_FORMAT = "{0}-{1}-{2}-{3}-{4}";

        private readonly IKeyStore keyStore;

        /// <summary>
        /// Captured once at construction, so every lock id this instance computes shares one
        /// tenant, site and session.
        /// </summary>
        private readonly SecurityContext securityContext;

        /// <summary>
        /// Used only by CreateInline to supply a hand-built context instead of asking a provider.
        /// </summary>
        private RequestThrottlingHandler(IKeyStore keyStore, SecurityContext securityContext)
        {
            this.keyStore = keyStore;
            this.securityContext = securityContext;
        }

        public RequestThrottlingHandler(IKeyStore keyStore, ISecurityContextProvider securityContextProvider)
        {
            this.keyStore = keyStore;
            this.securityContext = securityContextProvider.GetSecurityContext();
        }

        /// <summary>
        /// Delegates with an empty user name, so the context's user name is used, and discards the
        /// returned lock id.
        /// </summary>
        public void Lock(ThrottlingPurposes purpose, string additionalValue)
        {
            this.Lock(purpose, string.Empty, additionalValue);
        }

        public string Lock(ThrottlingPurposes purpose, string userName, string additionalValue)
        {
            var lockId = this.GetCurrentLockId(purpose, userName);
            // The record is built fresh rather than read, so the write below replaces whatever was
            // stored under this key.
            var existingLockRequest = SecurityLock.CreateNew(lockId, additionalValue);
            var serializedRequest = existingLockRequest.Serilize();
            // The minutes setting is converted to seconds; for example, 15 becomes 900. The 60L
            // makes the product a long.
            this.keyStore.AddKeyWithExprity(
                lockId,
                serializedRequest,
                (AppConfig.AppSettings.SessionLockExpireInMinutes * 60L));
            return lockId;
        }

        public void Retry(ThrottlingPurposes purpose,string additionalValue)
        {
            this.Retry(purpose, string.Empty, additionalValue);
        }

        public string Retry(ThrottlingPurposes purpose,string userName, string additionalValue)
        {
            var lockId = this.GetCurrentLockId(purpose, userName);
            var existingLockRequestJson = this.keyStore.GetValue(lockId);
            var existingLockRequest = SecurityLock.FromSerilizedJson(existingLockRequestJson);
            existingLockRequest.IncrementRetryCount();
            // A null, empty or whitespace value keeps the stored extra value; only a non-blank one
            // replaces it.
            if (!string.IsNullOrWhiteSpace(additionalValue))
            {
                existingLockRequest.SetAdditionalValue(additionalValue);
            }   
            
            var serializedRequest = existingLockRequest.Serilize();
            // Writing again sets a full expiry, so each retry extends the record's lifetime by the
            // whole configured period.
            this.keyStore.AddKeyWithExprity(lockId, serializedRequest, (AppConfig.AppSettings.SessionLockExpireInMinutes * 60L));
            return lockId;
        }

        public bool IsLocked(ThrottlingPurposes purpose)
        {
            return this.IsLocked(purpose, string.Empty);
        }

        public bool IsLocked(ThrottlingPurposes purpose, string userName)
        {
            var lockId = this.GetCurrentLockId(purpose, userName);
            // Locked means only that the record exists, so an expired record reads as unlocked.
            return this.keyStore.KeyExists(lockId);
        }

        public void UnLock(ThrottlingPurposes purpose)
        {
            this.UnLock(purpose, string.Empty);
        }

        public void UnLock(ThrottlingPurposes purpose, string userName)
        {
            var lockId = this.GetCurrentLockId(purpose, userName);
            this.keyStore.RemoveKey(lockId);
        }

        public int GetRetryCount(ThrottlingPurposes purpose)
        {
            return this.GetRetryCount(purpose, string.Empty);
        }

        public int GetRetryCount(ThrottlingPurposes purpose, string userName)
        {
            var lockId = this.GetCurrentLockId(purpose, userName);
            var existingLockRequestJson = this.keyStore.GetValue(lockId);
            SecurityLock existingLockRequest = SecurityLock.FromSerilizedJson(existingLockRequestJson);

            return existingLockRequest.RetryCount;
        }

        public string GetAdditionalValue(ThrottlingPurposes purpose)
        {
            return this.GetAdditionalValue(purpose, string.Empty);
        }

        public string GetAdditionalValue(ThrottlingPurposes purpose, string userName)
        {
            string lockId = this.GetCurrentLockId(purpose, userName);
            string existingLockRequestJson = this.keyStore.GetValue(lockId);
            SecurityLock existingLockRequest = SecurityLock.FromSerilizedJson(existingLockRequestJson);

            return existingLockRequest.AdditionalValue;
        }

        private string GetCurrentLockId(ThrottlingPurposes purpose)
        {
            return this.GetCurrentLockId(purpose, string.Empty);
        }

        private string GetCurrentLockId(ThrottlingPurposes purpose, string userName)
        {
            // A null or empty userName falls back to the context's user. For example, tenant T,
            // site S, session X, purpose P and user U give "T-S-X-P-U".
            var lockId = string.Format(
                LOCK_ID_FORMAT,
                this.securityContext.TenantId,
                this.securityContext.SiteId,
                this.securityContext.SessionId,
                purpose,
                string.IsNullOrEmpty(userName) ? this.securityContext.UserName : userName);

            using (var md5 = MD5.Create())
            {
                // UTF-8 keeps names that differ only in non-ASCII characters apart.
                var stringBytes = Encoding.UTF8.GetBytes(lockId);
                // The 16-byte digest gives a fixed-length key whatever the input length.
                // BitConverter writes "AB-CD-…", and removing the hyphens and lowercasing yields
                // 32 hex characters.
                var hash = md5.ComputeHash(stringBytes);

                // Convert the byte array to a hexadecimal string
                lockId = BitConverter.ToString(hash).Replace("-", string.Empty).ToLower();
            }

            return lockId;
        }

        /// <summary>
        /// Builds a handler without a request context. The session id is a fixed literal, so all
        /// inline handlers with the same tenant, site, user and purpose compute the same key.
        /// </summary>
        public static IRequestThrottlingHandler CreateInline(
            string tenantId,
            string siteId,
            string userName,
            IKeyStore keyStorage)
        {
            var securityContext = new SecurityContext
                                      {
                                          TenantId = tenantId,
                                          SiteId = siteId,
                                          UserName = userName,
                                          SessionId = "Session_Id"
                                      };

            return new RequestThrottlingHandler(keyStorage, securityContext);
        }

        /// <summary>
        /// Works on a lock id returned by Lock or Retry, not one recomputed from the context, so it
        /// can run under a different context. It returns false without writing when the key is
        /// absent or expired.
        /// </summary>
        public bool UpdateLock(string lockId, string additionalValue)
        {
            if (this.keyStore.KeyExists(lockId))
            {
                var existingLockRequestJson = this.keyStore.GetValue(lockId);
                var existingLockRequest = SecurityLock.FromSerilizedJson(existingLockRequestJson);
                existingLockRequest.IncrementRetryCount();
                if (!string.IsNullOrWhiteSpace(additionalValue))
                {
                    existingLockRequest.SetAdditionalValue(additionalValue);
                }

                var serializedRequest = existingLockRequest.Serilize();
                this.keyStore.AddKeyWithExprity(lockId, serializedRequest, (AppConfig.AppSettings.SessionLockExpireInMinutes * 60L));
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Takes the already hashed id, so no context values are involved.
        /// </summary>
        public bool IsLocked(string lockId)
        {
            return this.keyStore.KeyExists(lockId);
        }
    }
}
