/*
 * The samsungSmartUXPluginConfiguration section of the plug-in's configuration file (App.config,
 * shipped beside the assembly).
 */
using System.Configuration;

namespace QuaveVio.DeviceManagement.Plugins.Samsung.SmartUX
{
    public class SamsungSmartUXPluginConfiguration : ConfigurationSection
    {
        [ConfigurationProperty("binPath", DefaultValue = "bin")]
        public string BinPath
        {
            get { return (string)this["binPath"]; }
        }

        /// <summary>How many times an application status is polled, 5 seconds apart.</summary>
        [ConfigurationProperty("statusRetryCount", DefaultValue = 12)]
        public int StatusRetryCount
        {
            get { return (int)this["statusRetryCount"]; }
        }

        /// <summary>How many times a sent configuration is checked for, 5 seconds apart.</summary>
        [ConfigurationProperty("configureRetryCount", DefaultValue = 12)]
        public int ConfigureRetryCount
        {
            get { return (int)this["configureRetryCount"]; }
        }

        /// <summary>Sent to the device as its communication timeout, in seconds.</summary>
        [ConfigurationProperty("communicationTimeout", DefaultValue = 30)]
        public int CommunicationTimeout
        {
            get { return (int)this["communicationTimeout"]; }
        }
    }
}
