/*
 * Declares the settings object that the services read for log paths, JWT signing and expiry,
 * connection strings, queue names and the base URLs of the other services. Every member has a
 * setter, so one instance can be filled from configuration and then resolved from the container,
 * as ZalvalorAuthorizedAttribute does.
 */
namespace Dalsalix.Zalvalor.Infrastructure
{
    using System.Collections.Generic;

    public interface IAppSettings
    {
        string ServiceLogFileRootPath { get; set; }
        string ApiHost { get; set; }
        /// <summary>
        /// When passed to WebServiceSetup.UseOAuthJwtAuthorization this must be Base64Url text,
        /// because that method decodes it into the raw key bytes.
        /// </summary>
        string TokenSigningKey { get; set; }
        string TokenIssuer { get; set; }
        double RefreshTokenExpireTimeSpanInMinute { get; set; }
        string TenantRegistrationDatabaseConnectionString { get; set; }
        string KeyStorageConnectionString { get; set; }
        int AccessTokenExpireTimeSpanInMinute { get; set; }
        bool AllowInsecureHttpForOauth { get; set; }
        string[] AllowedAudiences { get; set; }
        string AppRegistrationRootDirectory { get; set; }
        string OAuthIntrospectionEndpointUriFormat { get; set; }
        IEnumerable<ServiceHostSetting> ServiceHostSettings { get; set; }
        string ServiceName { get; set; }
        int MaximumTagLength { get; set; }
        /// <summary>
        /// Logger.Setup looks this name up in log4net's level map for both the appender threshold
        /// and the root level, so it must be a level name such as INFO.
        /// </summary>
        string ServiceLogLevel { get; set; }
        string MailServiceBaseUrl { get; set; }
        string StorageServiceBaseUrl { get; set; }
        string RabbitMqHost { get; set; }
        string ShortMessageServiceBaseUrl { get; set; }
        string OauthTokenEndPoint { get; set; }
        string ZalvalorShortMessageServiceQueueName { get; set; }
        string ZalvalorMailServiceQueueName { get; set; }
        string Scheme { get; set; }
        string ZalvalorFileConversionQueueName { get; set; }
        string NotifierServerBaseUrl { get; set; }
        string PlatfromDataServiceBaseUrl { get; set; }
        int DeviceTokenExpireInMinutes { get; set; }
        int SessionLockExpireInMinutes { get; set; }
        string MessagingServiceBaseUrl { get; set; }
        string NewsFeedServiceBaseUrl { get; set; }
        /// <summary>
        /// ZalvalorAuthorizedAttribute appends "/api/Security/Value/ValidateUhasPermission" by
        /// plain concatenation, so a trailing slash here yields a double slash in the URL.
        /// </summary>
        string SecurityServiceBaseUrl { get; set; }
    }
}
