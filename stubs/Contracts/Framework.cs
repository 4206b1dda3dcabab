/*
 * Stand-in for the device-management server's framework contracts (the server is a host that
 * can't be had here): the log a plug-in writes to, its exception and its configuration file.
 */
using System;
using System.Configuration;

namespace QuaveVio.Framework.Contracts
{
    public interface IAppLog
    {
        void LogVerbose(string format, params object[] args);
        void LogInformation(string format, params object[] args);
        void LogWarning(string format, params object[] args);
        void LogError(string format, params object[] args);
        void LogError(Exception exception);
    }

    public class PluginException : Exception
    {
        public PluginException(string message) : base(message) { }

        public PluginException(string message, Exception innerException) : base(message, innerException) { }
    }

    public static class ConfigurationHelper
    {
        /// <summary>Opens the configuration file that ships beside the assembly of the given type.</summary>
        public static Configuration GetPluginConfiguration(Type pluginType)
        {
            return ConfigurationManager.OpenExeConfiguration(pluginType.Assembly.Location);
        }
    }
}
