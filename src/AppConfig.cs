/*
 * Loads the process's settings once, from two sources: the app's own configuration file gives the
 * service name and the path of a shared JSON file, and that JSON file gives everything else. A
 * lazily created single instance is handed out through AppSettings, so the file is read on first
 * access to that property and not read again; later edits to the file are not picked up. The
 * service name picks one entry from the JSON's service host list, and the API host and log level
 * come from that entry. All properties have public setters, so a change made through the shared
 * instance is seen by every other holder of it.
 */
using System;
using System.Configuration;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Security.Policy;

namespace Dalsalix.Zalvalor.Infrastructure
{
    public sealed class AppConfig : IAppSettings
    {
        #region Singleton Implementation

        /// <summary>
        /// Lazy's default thread-safe mode runs the factory at most once, even when threads race on
        /// first access. If the constructor throws, for example because the JSON file is missing,
        /// Lazy caches that exception and rethrows it on every later access.
        /// </summary>
        private static readonly Lazy<IAppSettings> lazy = new Lazy<IAppSettings>(() => new AppConfig());

        public static IAppSettings AppSettings
        {
            get
            {
                return lazy.Value;
            }
        }
        /// <summary>
        /// Private, so AppSettings is the only way to get an instance.
        /// </summary>
        private AppConfig()
        {
            ServiceName = ConfigurationManager.AppSettings["ServiceName"];

            var globalConfigJsonPath = ConfigurationManager.AppSettings["GlobalConfigJsonPath"];
            // If the GlobalConfigJsonPath key is absent, the path is null and ReadAllText throws.
            // A relative path is resolved against the current working directory.
            var jsonSetting = System.IO.File.ReadAllText(globalConfigJsonPath);

            // Each member read on this dynamic JObject returns a JToken, or null for an absent
            // key. That value is converted to the target property's type at runtime. A null can
            // still be assigned to a string property, but not to the int, double or bool
            // properties.
            dynamic settingObj = JObject.Parse(jsonSetting);
            TokenIssuer = settingObj.TokenIssuer;
            TokenSigningKey = settingObj.TokenSigningKey;
            RefreshTokenExpireTimeSpanInMinute = settingObj.RefreshTokenExpireTimeSpanInMinute;

            ServiceLogFileRootPath = settingObj.ServiceLogFileRootPath;
            KeyStorageConnectionString = settingObj.KeyStorageConnectionString;
            AccessTokenExpireTimeSpanInMinute = settingObj.AccessTokenExpireTimeSpanInMinute;
            AllowInsecureHttpForOauth = settingObj.AllowInsecureHttpForOauth;
            // The explicit JArray cast requires AllowedAudiences, and ServiceHostSettings below,
            // to be JSON arrays.
            AllowedAudiences = ((JArray)settingObj.AllowedAudiences).ToObject<string[]>();
            AppRegistrationRootDirectory = settingObj.AppRegistrationRootDirectory;
            OAuthIntrospectionEndpointUriFormat = settingObj.OAuthIntrospectionEndpointUriFormat;
            ServiceHostSettings = ((JArray)settingObj.ServiceHostSettings).ToObject<ServiceHostSetting[]>();

            var currentService = string.IsNullOrWhiteSpace(ServiceName) ? new ServiceHostSetting { ConsoleHost = "about:blank", ServiceLogLevel ="INFO", ServiceName = "No_Name", ServiceType = "Unknown" } : ServiceHostSettings.SingleOrDefault(shs => shs.ServiceName.Equals(ServiceName, StringComparison.InvariantCultureIgnoreCase));
            ApiHost = String.Format("http://{0}/", currentService.ConsoleHost);

            MaximumTagLength = settingObj.MaximumTagLength;
            // The log level is per service, taken from the matched entry rather than from the top
            // level of the JSON.
            ServiceLogLevel = currentService.ServiceLogLevel;
            MailServiceBaseUrl = settingObj.MailServiceBaseUrl;
            StorageServiceBaseUrl = settingObj.StorageServiceBaseUrl;
            RabbitMqHost = settingObj.RabbitMqHost;
            ShortMessageServiceBaseUrl = settingObj.ShortMessageServiceBaseUrl;
            OauthTokenEndPoint = settingObj.OauthTokenEndPoint;
            ZalvalorShortMessageServiceQueueName = settingObj.ZalvalorShortMessageServiceQueueName;
            ZalvalorMailServiceQueueName = settingObj.ZalvalorMailServiceQueueName;
            Scheme = settingObj.Scheme;
            NotifierServerBaseUrl = settingObj.NotifierServerBaseUrl;
            ZalvalorFileConversionQueueName = settingObj.ZalvalorFileConversionQueueName;
            PlatfromDataServiceBaseUrl = settingObj.PlatfromDataServiceBaseUrl;
            DeviceTokenExpireInMinutes = settingObj.DeviceTokenExpireInMinutes;
            SessionLockExpireInMinutes = settingObj.SessionLockExpireInMinutes;
            MessagingServiceBaseUrl = settingObj.MessagingServiceBaseUrl;
            NewsFeedServiceBaseUrl = settingObj.NewsFeedServiceBaseUrl;
            SecurityServiceBaseUrl = settingObj.SecurityServiceBaseUrl;
            TenantRegistrationDatabaseConnectionString = settingObj.TenantRegistrationDatabaseConnectionString;
        }

        #endregion Singleton Implementation

        public  string ServiceLogFileRootPath
        {
            get;
            set;
        }

        public  string ApiHost
        {
            get;
            set;
        }

        public  string TokenSigningKey
        {
            get;
            set;
        }


        public  string TokenIssuer
        {
            get;
            set;
        }


        /// <summary>
        /// Stored as a double, so a fractional minute value in the JSON is kept. The access token
        /// lifetime below is an int.
        /// </summary>
        public  double RefreshTokenExpireTimeSpanInMinute
        {
            get;
            set;
        }


        public  string KeyStorageConnectionString
        {
            get;
            set;
        }

        public  int AccessTokenExpireTimeSpanInMinute
        {
            get;
            set;
        }

        public  bool AllowInsecureHttpForOauth
        {
            get;
            set;
        }

        public  string[] AllowedAudiences
        {
            get;
            set;
        }

        public  string AppRegistrationRootDirectory
        {
            get;
            set;
        }

        public  string OAuthIntrospectionEndpointUriFormat
        {
            get;
            set;
        }

        /// <summary>
        /// Holds every service's entry from the JSON, not only the one matched by ServiceName.
        /// </summary>
        public  IEnumerable<ServiceHostSetting> ServiceHostSettings
        {
            get;
            set;
        }

        public  string ServiceName
        {
            get;
            set;
        }

        public  int MaximumTagLength
        {
            get;
            set;
        }

        public  string LogFilesRootDirectory
        {
            get;
            set;
        }


        public  string ServiceLogLevel
        {
            get;
            set;
        }


        public  string MailServiceBaseUrl
        {
            get;
            set;
        }

        public  string StorageServiceBaseUrl
        {
            get;
            set;
        }

        public  string RabbitMqHost
        {
            get;
            set;
        }

        public  string ShortMessageServiceBaseUrl
        {
            get;
            set;
        }

        public  string OauthTokenEndPoint
        {
            get;
            set;
        }

        public  string ZalvalorShortMessageServiceQueueName
        {
            get;
            set;
        }

        public  string ZalvalorMailServiceQueueName
        {
            get;
            set;
        }

        public  string Scheme
        {
            get;
            set;
        }

        public  string ZalvalorFileConversionQueueName
        {
            get;
            set;
        }

        public  string NotifierServerBaseUrl
        {
            get;
            set;
        }

        public  string PlatfromDataServiceBaseUrl
        {
            get;
            set;
        }

        /// <summary>
        /// A whole number of minutes, read from the top level of the JSON and shared by all
        /// services.
        /// </summary>
        public  int DeviceTokenExpireInMinutes
        {
            get;
            set;
        }

        public  int SessionLockExpireInMinutes
        {
            get;
            set;
        }

        public  string MessagingServiceBaseUrl
        {
            get;
            set;
        }

        public  string NewsFeedServiceBaseUrl
        {
            get;
            set;
        }

        public  string SecurityServiceBaseUrl
        {
            get;
            set;
        }

        /// <summary>
        /// Read from the shared JSON, so every service that loads the same file gets the same
        /// connection string.
        /// </summary>
        public  string TenantRegistrationDatabaseConnectionString
        {
            get;
            set;
        }
    }
}
