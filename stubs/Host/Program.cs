/*
 * Stand-in for the device-management server (a host that can't be had here): a short example that
 * does the server's part with the plug-in and no more. It creates SamsungSmartUXDevice, hands it a
 * Logger that prints to the console, calls Initialization() and runs one job:
 *   mono Host.exe ADDRESS USER PASSWORD status|Install|Uninstall|Config|edit [Name=Value...]
 *   mono Host.exe ADDRESS USER PASSWORD files FOLDER [Name=Value...]
 * Device and application-profile properties start at their definitions' default values; each
 * Name=Value sets one of them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using QuaveVio.DeviceManagement.Contracts;
using QuaveVio.DeviceManagement.Model;
using QuaveVio.DeviceManagement.Plugins.Samsung.SmartUX;
using QuaveVio.Framework.Contracts;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.Error.WriteLine("usage: mono Host.exe ADDRESS USER PASSWORD status|Install|Uninstall|Config|edit|files FOLDER [Name=Value...]");
                return 2;
            }

            TrustDeviceCertificates();
            var plugin = new SamsungSmartUXDevice { Logger = new ConsoleLog() };
            plugin.Initialization();

            var job = args[3];
            var rest = args.Skip(job == "files" ? 5 : 4);
            var values = ParseValues(rest);
            var device = new Device { Id = 1, Address = args[0], Username = args[1], Password = args[2], Properties = CreateProperties(plugin.Properties, values) };
            var profile = new ApplicationProfile { Properties = CreateProperties(plugin.ApplicationDefinition.Properties, values) };

            switch (job)
            {
                case "status":
                    var status = plugin.GetStatus(device);
                    if (status == null)
                    {
                        Console.WriteLine("No status (see the log)");
                        return 1;
                    }

                    string version;
                    status.AdditionalInformation.TryGetValue("MessageInsertions", out version);
                    Console.WriteLine("Success: {0}, Code: {1}, Message: {2}, MessageInsertions: {3}", status.Success, status.Code, status.Message, version);
                    return status.Success ? 0 : 1;
                case "files":
                    var items = Directory.GetFiles(args[4]).Select(f => (IFolderItem)new FolderItem { FullPath = Path.GetFullPath(f) }).ToList();
                    foreach (var item in plugin.ProcessFolderItems(items))
                    {
                        Console.WriteLine("{0}: {1} {2}", Path.GetFileName(item.FullPath), item.Group, string.Join(", ", item.Metadata.Select(m => m.Key + "=" + m.Value)));
                    }

                    foreach (var definition in plugin.ProcessPropertyDefinitions(items, plugin.Properties.ToList()).Where(d => d.SelectOptions != null))
                    {
                        Console.WriteLine("{0} choices: {1}", definition.Name, string.Join("; ", definition.SelectOptions.Select(o => o.DisplayName)));
                    }

                    return 0;
                case "edit":
                    var properties = plugin.OnEditApplicationProfile(profile);
                    Console.WriteLine("Shown: {0}", string.Join(", ", properties.Where(p => !p.Hidden).Select(p => p.Name)));
                    Console.WriteLine("Hidden: {0}", string.Join(", ", properties.Where(p => p.Hidden).Select(p => p.Name)));
                    return 0;
                default:
                    var action = plugin.Actions.FirstOrDefault(a => a.Name == job);
                    if (action == null)
                    {
                        Console.Error.WriteLine("unknown job {0}", job);
                        return 2;
                    }

                    var result = plugin.PerformAction(action, device, profile, (progress, message) => Console.WriteLine("{0}% {1}", progress, message));
                    Console.WriteLine("Success: {0}, Code: {1}", result.Success, result.Code);
                    foreach (var property in result.UpdatedProperties ?? new List<IProperty>())
                    {
                        Console.WriteLine("Updated {0} = {1}", property.Name, property.Value);
                    }

                    return result.Success ? 0 : 1;
            }
        }

        /// <summary>
        /// The plug-in pins a device's self-signed certificate by thumbprint. Its own WebRequests in
        /// GetApplicationStatus set no certificate callback, and Mono 6.8 does not apply
        /// WebRequestHandler.ServerCertificateValidationCallback, so a host of device plug-ins
        /// accepts device certificates for the whole process, as ServicePointManager's callback is
        /// applied.
        /// </summary>
        public static void TrustDeviceCertificates()
        {
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
        }

        /// <summary>Name=Value pairs by name; a later one wins.</summary>
        public static Dictionary<string, string> ParseValues(IEnumerable<string> pairs)
        {
            var values = new Dictionary<string, string>();
            foreach (var pair in pairs.Select(a => a.Split(new[] { '=' }, 2)))
            {
                values[pair[0]] = pair.Length > 1 ? pair[1] : string.Empty;
            }

            return values;
        }

        /// <summary>One property per definition, at its default value unless values names it.</summary>
        public static List<IProperty> CreateProperties(IEnumerable<IPropertyDefinition> definitions, IDictionary<string, string> values)
        {
            return definitions.Select(d => (IProperty)new Property
            {
                Name = d.Name,
                Definition = d,
                Value = values.ContainsKey(d.Name) ? values[d.Name] : d.DefaultValue
            }).ToList();
        }
    }

    /// <summary>The server's log, printed to the console.</summary>
    public class ConsoleLog : IAppLog
    {
        public void LogVerbose(string format, params object[] args) { Write("VERBOSE", format, args); }

        public void LogInformation(string format, params object[] args) { Write("INFO", format, args); }

        public void LogWarning(string format, params object[] args) { Write("WARNING", format, args); }

        public void LogError(string format, params object[] args) { Write("ERROR", format, args); }

        public void LogError(Exception exception) { Write("ERROR", exception.Message, new object[0]); }

        private static void Write(string level, string format, object[] args)
        {
            string message;
            try
            {
                message = args.Length == 0 ? format : string.Format(format, args);
            }
            catch (FormatException)
            {
                message = format;
            }

            Console.WriteLine("{0} {1}", level, message);
        }
    }
}
