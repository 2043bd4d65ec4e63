namespace Torritix.SupportAssist.Client.SecurityHelper
{
    /// <summary>
    /// Represents the configuration data
    /// </summary>
    public class AppSettingConfig
    {
        /// <summary>
        /// Gets or sets the build version that is Prod / non Prod
        /// </summary>
        public string Build { get; set; }

        /// <summary>
        /// Gets or sets the agent's name.
        /// </summary>
        public string Project { get; set; }

        /// <summary>
        /// Gets or sets the agent's version.
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Gets or sets the scheduler interval time in minutes.
        /// </summary>
        public string SchedulerIntervalInMinutes { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the request product data's exception has to be logged.
        /// </summary>
        public string EnableWebRequestLogging { get; set; }
    }
}
