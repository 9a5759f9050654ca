/*
 * Wraps a key-value store with string keys that may expire, sets of members, and list-style Push
 * and Pop; each mutating call reports success as a bool.
 */
using System.Collections.Generic;

namespace Dalsalix.Zalvalor.Infrastructure
{
    public interface IRedisClient
    {
        bool AddKey(string key, string value);

        /// <summary>
        /// This overload sets a lifespan on a key without a value, and takes the lifespan as an
        /// int, unlike the long of the three-argument overload.
        /// </summary>
        bool AddKeyWithExprity(string key, int sessionLifeSpan);

        bool AddKeyWithExprity(string key, string value, long keyLifeSpan);

        bool AddmemberToSet(string setKey, string member);

        IEnumerable<string> GetSetMembers(string setKey);

        string GetValue(string key);

        bool KeyExists(string key);

        string Pop(string key);

        bool Push(string key, string item);

        bool RemoveKey(string key);

        bool RemoveMemberFromSet(string setKey, string member);

        bool RemoveSet(string setKey);
    }
}
