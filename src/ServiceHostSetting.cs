namespace Dalsalix.Zalvalor.Infrastructure
{
    /// <summary>
    /// Settings for a service host. Every value is kept as a raw string.
    /// </summary>
    public class ServiceHostSetting
    {
        /// <summary>
        /// Gets or sets the name of the service.
        /// </summary>
        /// <value>
        /// The name of the service.
        /// </value>
        public string ServiceName { get; set; }
        /// <summary>
        /// Gets or sets the service log level.
        /// </summary>
        /// <value>
        /// The service log level.
        /// </value>
        public string ServiceLogLevel { get; set; }
        /// <summary>
        /// Gets or sets the host.
        /// </summary>
        /// <value>
        /// The host.
        /// </value>
        public string ConsoleHost { get; set; }
        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>
        /// The type.
        /// </value>
        public string ServiceType { get; set; }
    }
}
