/*
 * Contract for throttling repeated requests such as failed logins or password resets: each
 * purpose, optionally narrowed to a user name, has a retry count, a locked state and a stored
 * additional value. The user-name overloads of Lock and Retry return a lock hash id, and that id
 * is the handle IsLocked(string) and UpdateLock take, so a caller keeps it when it needs to check
 * or update one specific lock later. The purpose-only overloads return nothing and are queried
 * again by purpose alone.
 */
namespace Dalsalix.Zalvalor.Infrastructure
{
    /// <summary>
    /// Purposes come from ThrottlingPurposes, whose zero value UnSupported is also the enum
    /// default, so an unset purpose field arrives as UnSupported.
    /// </summary>
    public interface IRequestThrottlingHandler
    {
        /// <summary>
        /// Lock the specific request purpose throttling with an additional value.
        /// </summary>
        /// <param name="purpose">Suppoted purposes enumerated in 'ThrottlingPurposes'.</param>
        /// <param name="additionalValue">Additional value to be stored with the throttling, if not applicable pass string.empty.</param>
        void Lock(ThrottlingPurposes purpose, string additionalValue);

        /// <summary>
        /// Lock the specific request purpose throttling with an additional value and lockId.
        /// </summary>
        /// <param name="purpose">Suppoted purposes enumerated in 'ThrottlingPurposes'.</param>
        /// <param name="userName">The username to be used as identifier.</param>
        /// <param name="additionalValue">Additional value to be stored with the throttling, if not applicable pass string.empty.</param>
        /// <return>Return the HashId of the lock row for future use like unlock etc.</return>
        string Lock(ThrottlingPurposes purpose, string userName, string additionalValue);

        /// <summary>
        /// Retry the specific request purpose throttling with an additional value.
        /// </summary>
        /// <param name="purpose">Suppoted purposes enumerated in 'ThrottlingPurposes'.</param>
        /// <param name="additionalValue">Additional value to be stored with the throttling, if not applicable pass string.empty.</param>
        void Retry(ThrottlingPurposes purpose, string additionalValue);

        /// <summary>
        /// Retry the specific request purpose throttling with an additional value.
        /// </summary>
        /// <param name="purpose">Suppoted purposes enumerated in 'ThrottlingPurposes'.</param>
        /// <param name="userName">The username to be used as identifier.</param>
        /// <param name="additionalValue">Additional value to be stored with the throttling, if not applicable pass string.empty.</param>
        /// <returns>Return the lock hash id.</returns>
        string Retry(ThrottlingPurposes purpose, string userName, string additionalValue);

        /// <summary>
        /// Check if a specific request is locked. 
        /// </summary>
        /// <param name="lockId">THe unique id of throttling lock.</param>
        /// <returns>true if the request was locked, false if the request is not locked/blocked.</returns>
        bool IsLocked(string lockId);

        /// <summary>
        /// Check if a specific request purpose is locked.
        /// </summary>
        /// <param name="purpose">Suppoted purposes enumerated in 'ThrottlingPurposes'.</param>
        /// <returns>true if the request was locked, false if the request is not locked/blocked.</returns>
        bool IsLocked(ThrottlingPurposes purpose);

        /// <summary>
        /// Check if a specific request purpose for an user is locked
        /// </summary>
        /// <param name="purpose">Suppoted purposes enumerated in 'ThrottlingPurposes'.</param>
        /// <param name="userName">The username to be checked against the specific purpose.</param>
        /// <returns>true if the request was locked, false if the request is not locked/blocked.</returns>
        bool IsLocked(ThrottlingPurposes purpose, string userName);

        /// <summary>
        /// UnLock a specific request purpose 
        /// </summary>
        /// <param name="purpose">Suppoted purposes enumerated in 'ThrottlingPurposes'.</param>
        void UnLock(ThrottlingPurposes purpose);

        /// <summary>
        /// UnLock a specific request purpose which was locked by a specific username
        /// </summary>
        /// <param name="purpose">Suppoted purposes enumerated in 'ThrottlingPurposes'.</param>
        /// <param name="userName">The username to be used to unlock the specific purpose.</param>
        void UnLock(ThrottlingPurposes purpose, string userName);

        /// <summary>
        /// Get the locked/blocked count for a specific request purpose
        /// </summary>
        /// <param name="purpose">Suppoted purposes enumerated in 'ThrottlingPurposes'.</param>
        /// <returns>Returns the total count of locked/blocked count for the specific request.</returns>
        int GetRetryCount(ThrottlingPurposes purpose);

        /// <summary>
        /// Get the locked/blocked count for a specific request purpose and a specific username
        /// </summary>
        /// <param name="purpose">Suppoted purposes enumerated in 'ThrottlingPurposes'.</param>
        /// <param name="userName">The username to be used as identifier.</param>
        /// <returns>Returns the total count of locked/blocked count for the specific request for the specific user.</returns>
        int GetRetryCount(ThrottlingPurposes purpose, string userName);

        /// <summary>
        /// Get the additional value associated with the purpose.
        /// </summary>
        /// <param name="purpose">Suppoted purposes enumerated in 'ThrottlingPurposes'.</param>
        /// <returns>Additional string value associated with the purpose.</returns>
        string GetAdditionalValue(ThrottlingPurposes purpose);

        /// <summary>
        /// Get the additional value associated with the purpose and username.
        /// </summary>
        /// <param name="purpose">Suppoted purposes enumerated in 'ThrottlingPurposes'.</param>
        /// <param name="userName">The username to be used as identifier.</param>
        /// <returns>Additional string value associated with the purpose.</returns>
        string GetAdditionalValue(ThrottlingPurposes purpose, string userName);

        /// <summary>
        /// Update the additional value of a lock.
        /// </summary>
        /// <param name="lockId">The hashId of the lock row</param>
        /// <param name="additionalValue">The value to be saved</param>
        /// <returns>Return true if success.</returns>
        bool UpdateLock(string lockId, string additionalValue);
    }
}
