using System;
using System.IO;
using System.Linq;
using QuaveVio.DeviceManagement.Contracts;
using QuaveVio.DeviceManagement.Model;
using QuaveVio.DeviceManagement.Plugins.Samsung.SmartUX;
using SmartUXDevice;
using Xunit;

namespace Tests
{
    /// <summary>The device stand-in on a loopback address, shared by the device tests.</summary>
    public sealed class DeviceFixture : IDisposable
    {
        /// <summary>
        /// The fixture listens on this address. The not-reachable test uses a neighbouring address
        /// where nothing listens.
        /// </summary>
        public const string Address = "127.0.0.3";
        public readonly DeviceServer Server = new DeviceServer(Address, "admin", "secret");

        /// <summary>
        /// The certificate callback is set for the whole process before the server starts, so the
        /// SSL test's requests to the self-signed certificate are accepted.
        /// </summary>
        public DeviceFixture()
        {
            Host.Program.TrustDeviceCertificates();
            Server.Start();
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }

    public class DeviceJobTests : IClassFixture<DeviceFixture>
    {
        private readonly DeviceServer server;
        private readonly SamsungSmartUXDevice plugin = Plugin.Create();

        /// <summary>
        /// xUnit builds a new instance for every test, so apps installed by an earlier test are
        /// cleared here. The test locks on the dictionary itself, as the other writes to it in
        /// these tests do.
        /// </summary>
        public DeviceJobTests(DeviceFixture fixture)
        {
            server = fixture.Server;
            lock (server.Apps)
            {
                server.Apps.Clear();
            }
        }

        /// <summary>
        /// The fixed pairs come first, so a later pair in values wins in ParseValues. For example,
        /// "DeviceUseSSL=true" replaces the default false.
        /// </summary>
        private IDevice Device(string password = "secret", string address = DeviceFixture.Address, params string[] values)
        {
            var properties = Host.Program.CreateProperties(plugin.Properties, Host.Program.ParseValues(new[] { "DeviceUseSSL=false", "DeviceClientPackage=" + Apks.Client, "DeviceServicePackage=" + Apks.Service }.Concat(values)));
            return new Device { Id = 7, Address = address, Username = "admin", Password = password, Properties = properties };
        }

        /// <summary>
        /// Single throws unless exactly one action has that Name. The progress callback is ignored.
        /// </summary>
        private IDeviceActionResult Perform(string action, IDevice device, params string[] profile)
        {
            return plugin.PerformAction(plugin.Actions.Single(a => a.Name == action), device, Plugin.Profile(plugin, profile), (progress, message) => { });
        }

        [Fact]
        public void Install_InstallsServiceThenClient_AndStatusIsEnabledWithItsVersion()
        {
            var result = Perform("Install", Device(), "AppWiring=ASEQIntAuth");

            Assert.True(result.Success);
            Assert.Equal(0, result.Code);
            // The version comes from the service APK that Apks builds, which is 2.0.1.
            Assert.Equal("2.0.1", server.Apps["Acme_Service"]);
            var status = plugin.GetStatus(Device());
            Assert.True(status.Success);
            Assert.Equal("Enabled", status.Message);
            // The status reports the client APK's version, which is 1.2.0.
            Assert.Equal("1.2.0", status.AdditionalInformation["MessageInsertions"]);
        }

        [Fact]
        public void Install_WithExternalAuthentication_SucceedsWithWarning()
        {
            var result = Perform("Install", Device(), "AppWiring=ASExtAuth");

            Assert.True(result.Success);
            // Success with code 1 is what this test takes as the warning for external
            // authentication.
            Assert.Equal(1, result.Code);
        }

        [Fact]
        public void Install_WithWrongPassword_FailsAuthentication()
        {
            var result = Perform("Install", Device("wrong"), "AppWiring=ASEQIntAuth");

            Assert.False(result.Success);
            Assert.Equal(502, result.Code);
            // Nothing may be installed when authentication fails.
            Assert.Empty(server.Apps);
        }

        [Fact]
        public void GetStatus_AppNotInstalled_IsNotFoundAndNoSuccess()
        {
            var status = plugin.GetStatus(Device());

            Assert.False(status.Success);
            Assert.Equal(202, status.Code);
        }

        /// <summary>
        /// The second Uninstall runs after the first has removed the client, so it checks the
        /// absent case.
        /// </summary>
        [Fact]
        public void Uninstall_RemovesClientApp_SucceedsWhenAbsent_AndClearsThumbprint()
        {
            lock (server.Apps)
            {
                server.Apps["Acme_Client"] = "1.2.0";
            }

            var removed = Perform("Uninstall", Device(values: "DeviceCertificateThumbprint=ABC"));
            var absent = Perform("Uninstall", Device());

            Assert.True(removed.Success);
            Assert.False(server.Apps.ContainsKey("Acme_Client"));
            // The stored thumbprint "ABC" must come back as an updated property with an empty
            // value.
            Assert.Equal("", removed.UpdatedProperties.Single(p => p.Name == "DeviceCertificateThumbprint").Value);
            Assert.True(absent.Success);
        }

        [Fact]
        public void Config_SendsWiringAndTheEndpointsTheProfileKeeps()
        {
            // EQServer2Address through EQServer4Address are given as empty strings. The test then
            // expects only one eqserver entry, so empty queue slots are dropped.
            var result = Perform("Config", Device(values: "EnableDebugLog=true"), "AppWiring=EQIntAuth", "ASServerAddress=10.1.1.1", "EQServerAddress=eq.example", "EQServer2Address=", "EQServer3Address=", "EQServer4Address=");

            Assert.True(result.Success);
            // EnableDebugLog=true on the device is expected to show up as "|DEBUG" appended to the
            // wiring name.
            Assert.Equal("EQIntAuth|DEBUG", (string)server.Configuration["wiring"]);
            // No pair sets a timeout, so 30 is the value the plug-in is expected to send by
            // itself.
            Assert.Equal(30, (int)server.Configuration["commtimeout"]);
            Assert.Equal("eq.example", (string)server.Configuration["eqserver"].Single()["ServerAddress"]);
        }

        [Fact]
        public void Config_WhileDeviceProcessesEarlierConfiguration_IsDeviceBeingConfigured()
        {
            // A configuration file already in the WebDAV folder stands for a device that is still
            // processing an earlier upload.
            File.WriteAllText(Path.Combine(server.WebDavFolder, "server.config.txt"), "{}");

            var result = Perform("Config", Device(), "AppWiring=ASEQIntAuth");

            Assert.Equal(511, result.Code);
            File.Delete(Path.Combine(server.WebDavFolder, "server.config.txt"));
        }

        [Fact]
        public void Config_RejectedByDevice_IsInternalErrorAndFailureCleared()
        {
            // With no AppWiring pair, the profile keeps the definition's default wiring, which
            // this test expects the device to reject.
            var result = Perform("Config", Device());

            Assert.False(result.Success);
            Assert.Equal(500, result.Code);
            // An empty folder afterwards means the rejected upload was removed again.
            Assert.Empty(Directory.GetFiles(server.WebDavFolder));
        }

        [Fact]
        public void Config_NoDeviceAtAddress_IsNotReachable()
        {
            var result = Perform("Config", Device(address: "127.0.0.4"), "AppWiring=ASEQIntAuth");

            Assert.Equal(503, result.Code);
        }

        [Fact]
        public void ActionOverSSL_ReturnsDeviceThumbprint_AndRefusesAnotherStoredOne()
        {
            // The first call stores no thumbprint, so the device's certificate thumbprint is
            // expected back as an updated property.
            var first = Perform("Config", Device(values: "DeviceUseSSL=true"), "AppWiring=ASEQIntAuth");
            // The values are passed as an array because two pairs are needed. The stored "0000"
            // differs from the real thumbprint, so the call must be refused.
            var mismatch = Perform("Config", Device(values: new[] { "DeviceUseSSL=true", "DeviceCertificateThumbprint=0000" }), "AppWiring=ASEQIntAuth");

            Assert.True(first.Success);
            Assert.Equal(server.Certificate.Thumbprint, first.UpdatedProperties.Single(p => p.Name == "DeviceCertificateThumbprint").Value);
            Assert.False(mismatch.Success);
            Assert.Equal(504, mismatch.Code);
        }
    }
}
