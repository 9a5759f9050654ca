/*
 * Carries the outcome of an access check: the resource, the roles and user name it was asked
 * about, whether access was granted, and any messages.
 */
using System.Collections.Generic;

namespace Dalsalix.Zalvalor.Infrastructure
{
    public class HasAccessQueryResponse
    {
        public string Resource { get; set; }
        public string[] Role { get; set; }
        public string UserName { get; set; }
        public bool Granted { get; set; }
        public IEnumerable<string> Messages { get; set; }

        /// <summary>
        /// Copies each argument as given; nulls stay null.
        /// </summary>
        public static HasAccessQueryResponse Create(string[] role, string userName, bool granted, IEnumerable<string> messages, string resource)
        {
            return new HasAccessQueryResponse{ Granted = granted, Messages = messages, Role = role, UserName = userName, Resource = resource };
        }
    }
}
