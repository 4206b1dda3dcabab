/*
 * Checks the plug-in's behaviour without a device: what Initialization loads from the assembly's
 * configuration file, and how folder items are sorted into package groups and offered as package
 * choices. It also checks which profile fields each wiring shows and which endpoints
 * ParseApplicationProfile keeps. Most tests create a plug-in through Plugin.Create and feed it the
 * APKs from Apks or Name=Value pairs. One test moves the configuration file away and back, and
 * another runs Host.exe as a separate process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using QuaveVio.DeviceManagement.Contracts;
using QuaveVio.DeviceManagement.Model;
using QuaveVio.DeviceManagement.Plugins.NEUF;
using QuaveVio.DeviceManagement.Plugins.Samsung.SmartUX;
using QuaveVio.Framework.Contracts;
using Xunit;

namespace Tests
{
    public class PluginTests
    {
        [Fact]
        public void Initialization_ReadsShippedConfiguration_AndDefinitionsCarryTheirTexts()
        {
            var log = new RecordingLog();
            var plugin = Plugin.Create(log);

            Assert.Empty(log.Errors);
            // The display names are expected in this exact order.
            Assert.Equal(new[] { "Install", "Uninstall", "Configure" }, plugin.Actions.Select(a => a.DisplayName));
            Assert.DoesNotContain(plugin.Properties.Concat(plugin.ApplicationDefinition.Properties), p => string.IsNullOrEmpty(p.DisplayName));
            var wiring = plugin.ApplicationDefinition.Properties.Single(p => p.Name == "AppWiring");
            // The wiring choices are compared by name and in this order.
            Assert.Equal(new[] { "ASExtAuth", "EQIntAuth", "ASEQIntAuth" }, wiring.SelectOptions.Select(o => o.Name));
        }

        [Fact]
        public void Initialization_WithoutConfigurationSection_LogsAndThrows()
        {
            // Initialization reads its section from the plug-in assembly's own .config file beside
            // the DLL.
            var configFile = typeof(SamsungSmartUXDevice).Assembly.Location + ".config";
            // This works only because tests run one at a time; other tests would fail while the
            // file is away.
            File.Move(configFile, configFile + ".away");
            try
            {
                var log = new RecordingLog();
                Assert.Throws<PluginException>(() => Plugin.Create(log));
                Assert.Contains(log.Errors, e => e.Contains("Initialization Failed") && e.Contains("Configuration for plugin"));
            }
            finally
            {
                // The file is restored even when an assertion fails, so later tests can still
                // initialize.
                File.Move(configFile + ".away", configFile);
            }
        }

        [Fact]
        public void Constructor_WhenHostNameDoesNotResolve_StillLoads()
        {
            // The host name is changed in a UTS namespace of its own, so only the example host started there sees it.
            var host = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Host.exe");
            var start = new ProcessStartInfo("unshare", "-u sh -c \"hostname no-such-host.invalid && mono '" + host + "' 127.0.0.4 admin secret edit AppWiring=EQIntAuth\"") { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(start))
            {
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // output pipe.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                Assert.Equal(0, process.ExitCode);
                // The check matches a prefix, so the EQIntAuth row of the edit theory gives the
                // full list.
                Assert.Contains("Shown: AppWiring, EQServerAddress", output);
            }
        }

        [Fact]
        public void ProcessFolderItems_SortsClientServiceAndInvalidPackages()
        {
            var result = Plugin.Create().ProcessFolderItems(Apks.Items());

            // The groups follow the order of Apks.Items: client, service, then the file that is
            // not a zip.
            Assert.Equal(new[] { "Client packages", "Service packages", "Invalid packages" }, result.Select(i => i.Group));
            // The service's metadata is read from app.xml inside the SPX.par archive nested in the
            // APK.
            Assert.Equal(new Dictionary<string, string> { { "Name", "Smart UX Service" }, { "Version", "2.0.1" }, { "VendorRegId", "Acme" }, { "AppRegId", "Service" } }, result[1].Metadata);
            Assert.Equal("Client", result[0].Metadata["AppRegId"]);
        }

        [Fact]
        public void ProcessPropertyDefinitions_OffersEachPackageForItsRole()
        {
            var plugin = Plugin.Create();
            var definitions = plugin.ProcessPropertyDefinitions(Apks.Items(), plugin.Properties.ToList());

            // Single asserts that each package property offers exactly one APK, the one of its
            // role.
            var client = definitions.Single(d => d.Name == "DeviceClientPackage").SelectOptions.Single();
            var service = definitions.Single(d => d.Name == "DeviceServicePackage").SelectOptions.Single();
            Assert.Equal(Apks.Client, client.Name);
            // The display name is built from the file name, the app name and the version in
            // parentheses.
            Assert.Equal("client.apk - Smart UX Client (1.2.0)", client.DisplayName);
            Assert.Equal(Apks.Service, service.Name);
        }

        [Theory]
        [InlineData("", "AppWiring")]
        [InlineData("ASExtAuth", "AppWiring ASServerAddress ASServerPort ASServerSSL")]
        [InlineData("EQIntAuth", "AppWiring EQServerAddress EQServerPort EQServerSSL EQServer2Address EQServer2Port EQServer2SSL EQServer3Address EQServer3Port EQServer3SSL EQServer4Address EQServer4Port EQServer4SSL")]
        public void OnEditApplicationProfile_ShowsOnlyTheFieldsOfTheWiring(string wiring, string shown)
        {
            var plugin = Plugin.Create();

            var properties = plugin.OnEditApplicationProfile(Plugin.Profile(plugin, "AppWiring=" + wiring));

            // Names are joined in definition order, so the order is checked too. An empty wiring
            // shows only AppWiring.
            Assert.Equal(shown, string.Join(" ", properties.Where(p => !p.Hidden).Select(p => p.Name)));
        }

        [Theory]
        // Unused queue slots are dropped; both sides stay.
        [InlineData("ASEQIntAuth", "ASServerAddress=as EQServerAddress=eq1 EQServer2Address=eq2", "ASEQ", true, "as eq1 eq2")]
        // ASExtAuth keeps the AS side alone; EQIntAuth the EQ side alone.
        [InlineData("ASExtAuth", "ASServerAddress=as EQServerAddress=eq1", "EQOut", false, "as")]
        [InlineData("EQIntAuth", "ASServerAddress=as EQServerAddress=eq1", "EQOutAS", true, "eq1")]
        // A mode whose required side is missing falls back to None, leaving Authentication as it was.
        [InlineData("ASEQIntAuth", "EQServerAddress=eq1", "None", null, "eq1")]
        [InlineData("ASExtAuth", "EQServerAddress=eq1", "None", null, "")]
        public void ParseApplicationProfile_KeepsTheEndpointsTheWiringNeeds(string wiring, string addresses, string expectedWiring, bool? authentication, string kept)
        {
            // Splitting on spaces turns the row into Name=Value pairs. Names not given become
            // empty strings below.
            var values = Host.Program.ParseValues(("AppWiring=" + wiring + " " + addresses).Split(' '));
            // These properties carry no Definition; only Name and Value are set.
            var properties = new[] { "AppWiring", "ASServerAddress", "EQServerAddress", "EQServer2Address", "EQServer3Address", "EQServer4Address" }
                .Select(n => (IProperty)new Property { Name = n, Value = values.ContainsKey(n) ? values[n] : "" }).ToList();
            // Authentication starts opposite to the expected value, so the assertion proves it was
            // set. When no value is expected, it starts true and must stay true.
            var context = new SamsungSmartUXApplicationContext { Authentication = authentication.HasValue ? !authentication.Value : true };

            context.ParseApplicationProfile(new ApplicationProfile { Properties = properties });

            Assert.Equal((Wiring)Enum.Parse(typeof(Wiring), expectedWiring), context.Wiring);
            Assert.Equal(authentication ?? true, context.Authentication);
            Assert.Equal(kept, string.Join(" ", context.ServerEndpoints.Select(e => e.ServerAddress)));
            // In these rows only the AS address "as" counts as Secure; every EQ address is
            // Unsecure.
            Assert.All(context.ServerEndpoints, e => Assert.Equal(e.ServerAddress == "as" ? ServerEndpointType.Secure : ServerEndpointType.Unsecure, e.Type));
        }
    }
}
