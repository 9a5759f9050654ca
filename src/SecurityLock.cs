/*
 * Holds a lock identifier, a retry counter and an extra value, and round-trips them through JSON
 * so the state can be stored as a string and restored later.
 */
using System;
using Newtonsoft.Json;

namespace Dalsalix.Zalvalor.Infrastructure
{
    public class SecurityLock
    {
        public string LockId { get; set; }

        public int RetryCount { get; set; }

        public string AdditionalValue { get; set; }

        public void IncrementRetryCount()
        {
            RetryCount++;
        }

        public void SetAdditionalValue(string additionalValue)
        {
            AdditionalValue = additionalValue;
        }

        public string Serilize()
        {
            return JsonConvert.SerializeObject(this);
        }

        public static SecurityLock FromSerilizedJson(string json)
        {
            // Null, empty or whitespace input yields a fresh lock with random GUIDs and RetryCount
            // 0, whereas CreateNew starts at 1.
            if (string.IsNullOrWhiteSpace(json))
            {
                return new SecurityLock()
                {
                    AdditionalValue = Guid.NewGuid().ToString(),
                    LockId = Guid.NewGuid().ToString(),
                    RetryCount = 0
                };
            }

            // Any other input must be valid JSON; Json.NET throws a JsonReaderException on
            // malformed text.
            return JsonConvert.DeserializeObject<SecurityLock>(json);
        }

        public static SecurityLock CreateNew(string lockId, string additionalValue)
        {
            return new SecurityLock() { AdditionalValue = additionalValue, LockId = lockId, RetryCount = 1 };
        }
    }

}
