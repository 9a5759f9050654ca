// Stand-in for the maker's primary entities (Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities):
// the documents the infrastructure reads from and writes to MongoDB, with the members it uses.
using System;
using System.Collections.Generic;
using MongoDB.Bson.Serialization.Attributes;

namespace Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities
{
    [BsonIgnoreExtraElements]
    public abstract class EntityBase : IEntity
    {
        [BsonId]
        public string ItemId { get; set; }
    }

    public class Tenant : EntityBase
    {
        public string TenantName { get; set; }
        public string TenantDatabaseConnectionString { get; set; }
    }

    public class Site : EntityBase
    {
        public string HostName { get; set; }
        public string TenantId { get; set; }
    }

    public class User : EntityBase
    {
    }

    public class UserRoleMap : EntityBase
    {
    }

    public class RoleFeatureMap : EntityBase
    {
        public DateTime CreateDate { get; set; }
        public string CreatedBy { get; set; }
        public string Language { get; set; }
        public string RoleName { get; set; }
        public string RoleFeatureMapCaseIgnored { get; set; }
        public IEnumerable<string> FeatureIds { get; set; }
    }

    public class MailServerConfiguration : EntityBase
    {
    }

    public class EmailTemplate : EntityBase
    {
    }

    /// <summary>
    /// One request's audit entry, printed to standard output and kept in its tenant's "AuditLogs".
    /// </summary>
    public class AuditLog : EntityBase
    {
        public string EmailAddress { get; set; }
        public string EventType { get; set; }
        public string Method { get; set; }
        public string ActionName { get; set; }
        public string ControllerName { get; set; }
        public string ServiceName { get; set; }
        public string[] Roles { get; set; }
        public string ErrorMessage { get; set; }
        public int StatusCode { get; set; }
        public string TenantId { get; set; }
        public string SessionId { get; set; }
        public string UserEmail { get; set; }
        public DateTime CreateDate { get; set; }

        public static AuditLog CreateNew(string emailAddress, string eventType, string method, string actionName, string controllerName,
            string serviceName, string[] roles, string errorMessage, int statusCode, string tenantId, string sessionId, string userEmail)
        {
            return new AuditLog
            {
                ItemId = Guid.NewGuid().ToString(),
                EmailAddress = emailAddress,
                EventType = eventType,
                Method = method,
                ActionName = actionName,
                ControllerName = controllerName,
                ServiceName = serviceName,
                Roles = roles,
                ErrorMessage = errorMessage,
                StatusCode = statusCode,
                TenantId = tenantId,
                SessionId = sessionId,
                UserEmail = userEmail,
                CreateDate = DateTime.UtcNow
            };
        }

        public void Print()
        {
            Console.WriteLine("AUDIT {0:o} {1} {2} {3}/{4}/{5} {6} user={7} roles={8} tenant={9} session={10} {11}",
                CreateDate, EventType, Method, ServiceName, ControllerName, ActionName, StatusCode, UserEmail,
                string.Join(",", Roles ?? new string[0]), TenantId, SessionId, ErrorMessage);
        }
    }
}
