/*
 * Installs, removes and configures APK packages on networked devices and reports the installed
 * application's state. Requests reach the device over HTTP(S) to its application-management
 * endpoint and over WebDAV for configuration. PerformAction parses the device and profile into
 * contexts, checks the device's TLS certificate thumbprint when SSL is on, and then dispatches to
 * Install, Uninstall or Configure. Install first runs Uninstall, uploads the service package and
 * then the client package, and polls the device status until it settles. The package identity
 * VendorRegId_AppRegId comes from an app.xml inside the APK, which ProcessTemplate also reads to
 * group uploaded files and fill the package dropdowns. configSection is loaded by Initialization
 * and supplies the retry counts and the timeout, so Initialization has to run before any action.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using QuaveVio.DeviceManagement.Contracts;
using QuaveVio.DeviceManagement.Model;
using QuaveVio.DeviceManagement.Plugins.NEUF;
using QuaveVio.DeviceManagement.Plugins.Samsung.SmartUX.Resources;
using QuaveVio.Framework.Contracts;

using WebDav;

namespace QuaveVio.DeviceManagement.Plugins.Samsung.SmartUX
{
    /// <summary>
    /// Acts as the host's plugin for this device type: it publishes the actions and property
    /// definitions, runs the actions against one device at a time, and answers the host's
    /// file-management and property-change hooks for uploaded packages and profile editing.
    /// </summary>
    public class SamsungSmartUXDevice : IHavePropertyChangeEvents, IPlugin, IDeviceType, IDisposable, IHaveFileManagementEvents
    {
        /// <summary>
        /// Property names hidden by FilterAppProperties when the wiring is ASExtAuth or not yet
        /// chosen: the address, port and SSL settings of all four EQ server slots.
        /// </summary>
        private static readonly List<string> HideOnAS = new List<string>
        {
            "EQServerAddress", "EQServerPort", "EQServerSSL",
            "EQServer2Address", "EQServer2Port", "EQServer2SSL",
            "EQServer3Address", "EQServer3Port", "EQServer3SSL",
            "EQServer4Address", "EQServer4Port", "EQServer4SSL"
        };

        /// <summary>
        /// Property names hidden by FilterAppProperties when the wiring is EQIntAuth or not yet
        /// chosen. The ASEQIntAuth wiring hides neither list.
        /// </summary>
        private static readonly List<string> HideOnEQ = new List<string>
        {
            "ASServerAddress", "ASServerPort", "ASServerSSL"
        };

        /// <summary>
        /// GetStatus sends these numbers to the host as DeviceStatus.Code. GetApplicationStatus
        /// fills them by parsing the device's status text case-insensitively against the member
        /// names, so the names must match what the device sends.
        /// </summary>
        private enum ApplicationStatus
        {
            Enabled = 200,
            Disabled = 201,
            NotFound = 202,
            Unknown = 203,
            Unreachable = 204,
            AuthenticationError = 205,
            DeviceCertificateInvalid = 206,
        }

        /// <summary>
        /// Becomes IDeviceActionResult.Code. Some values reuse HTTP numbers (403, 500, 503), others
        /// are specific to this plugin, and 1 marks a successful install that carries a warning.
        /// </summary>
        private enum ReturnCode
        {
            Success = 0,
            SuccessWithWarning = 1,
            AccessForbidden = 403,
            ApplicationNotFound = 405,
            DeviceInternalServerError = 500,
            AuthenticationFailed = 502,
            DeviceNotReachable = 503,
            DeviceCertificateMismatch = 504,
            DeviceBeingConfigured = 511,
            DeviceCertificateInvalid = 512,
        }

        /// <summary>
        /// Static, so all instances share it. PopulateFromConfiguration sets it last to the folder
        /// of the executing assembly.
        /// </summary>
        private static string BinPath;
        /// <summary>
        /// Stays null until Initialization loads it. CheckApplicationStatus and Configure read
        /// their retry counts and the communication timeout from it.
        /// </summary>
        private SamsungSmartUXPluginConfiguration configSection = null;

        public int Id { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Organization { get; set; }
        public bool Enabled { get; set; }
        public IEnumerable<IDeviceAction> Actions { get; set; }
        public IEnumerable<IPropertyDefinition> Properties { get; set; }
        public IApplicationProfileType Profile { get; set; }
        public IAppLog Logger { get; set; }
        public string Timestamp { get; set; }
        public byte[] Icon { get; set; }
        public byte[] GroupIcon { get; set; }
        public IApplicationProfileType ApplicationDefinition { get; set; }
        /// <summary>
        /// Hands the host the generated resource manager, so it can resolve the localized display
        /// names used in the definitions below.
        /// </summary>
        public ResourceManager Resources
        {
            get { return Strings.ResourceManager; }
        }

        /// <summary>
        /// Builds the static catalogue the host reads: three asynchronous actions, the device and
        /// group properties, and an application profile with the wiring choice and the AS and EQ
        /// endpoints. Each address default calls GetLocalIpAddress, which makes five host lookups.
        /// Logger is not yet assigned here, so a failed lookup is not logged.
        /// </summary>
        public SamsungSmartUXDevice()
        {
            Id = 0;
            Name = "SamsungSmartUX";
            Organization = "Samsung";
            // PerformAction matches these Name strings literally in its switch and in its
            // Uninstall check, so a rename has to change both places.
            Actions = new List<DeviceAction>
            {
                new DeviceAction { Name = "Install", DisplayName = Strings.Install, SupportsAsynchronous = true },
                new DeviceAction { Name = "Uninstall", DisplayName = Strings.Uninstall, SupportsAsynchronous = true },
                new DeviceAction { Name = "Config", DisplayName = Strings.Config, SupportsAsynchronous = true }
            };
            // The two package properties start with empty option lists. ProcessPropertyDefinitions
            // later fills them from the uploaded APK files.
            Properties = new List<IPropertyDefinition>
            {
                new PropertyDefinition { Name = "DeviceUseSSL", DisplayName = Strings.DeviceUseSSL, Required = false, Scope = ScopeType.DeviceGroup, DataType = DataType.Boolean, DefaultValue =  true.ToString(), UIHint = UIHintType.None },
                new PropertyDefinition { Name = "DeviceMobilePIN", DisplayName = Strings.DeviceMobilePIN, Required = false, Scope = ScopeType.Device, DataType = DataType.String, DefaultValue =  string.Empty, UIHint = UIHintType.MultiLineText },
                new PropertyDefinition { Name = "EnableDebugLog", DisplayName = Strings.EnableDebugLog, Required = false, Scope = ScopeType.DeviceGroup, DataType = DataType.Boolean, DefaultValue = "false", Enabled = true },
                new PropertyDefinition { Name = "DeviceClientPackage", DisplayName = Strings.DeviceClientPackage, Required = true, Scope = ScopeType.DeviceGroup, DataType = DataType.String, DefaultValue = "", UIHint = UIHintType.None, SelectOptions = new List<IPropertyOption>() },
                new PropertyDefinition { Name = "DeviceServicePackage", DisplayName = Strings.DeviceServicePackage, Required = true, Scope = ScopeType.DeviceGroup, DataType = DataType.String, DefaultValue = "", UIHint = UIHintType.None, SelectOptions = new List<IPropertyOption>() },
                new PropertyDefinition { Name = "DeviceCertificateThumbprint", DisplayName = Strings.DeviceCertificateThumbprint, Required = false, Scope = ScopeType.Device, DataType = DataType.String, DefaultValue = "", UIHint = UIHintType.None }
            };
            // The option names are the Wiring values' strings, which FilterAppProperties compares
            // against. HasChangeEvent lets the host call OnApplicationProfilePropertyChange, so
            // the visible endpoint fields follow the wiring choice.
            ApplicationDefinition = new ApplicationProfileType
            {
                Name = "SamsungSmartUX",
                Properties = new List<IPropertyDefinition>
                {
                    new PropertyDefinition { Name = "AppWiring", DisplayName = Strings.AppWiring, DataType = DataType.String, DefaultValue = string.Empty, Scope = ScopeType.DeviceGroup, Enabled = true, Required = true, SelectOptions = new List<IPropertyOption>
                    {
                        new PropertyOption{Name = Wiring.ASExtAuth.ToString(), DisplayName = Strings.AS_EXT_AUTH},
                        new PropertyOption{Name = Wiring.EQIntAuth.ToString(), DisplayName = Strings.EQ_INT_AUTH},
                        new PropertyOption{Name = Wiring.ASEQIntAuth.ToString(), DisplayName = Strings.AS_EQ_INT_AUTH}
                    }, HasChangeEvent = true},

                    new PropertyDefinition { Name = "ASServerAddress", DisplayName = Strings.ASServerAddress, Required = true, Scope = ScopeType.DeviceGroup, DataType = DataType.String, DefaultValue = GetLocalIpAddress(), UIHint = UIHintType.IPAddress },
                    new PropertyDefinition { Name = "ASServerPort", DisplayName = Strings.ASServerPort, Required = true, DataType = DataType.Number, DefaultValue =  3300.ToString(), Scope = ScopeType.DeviceGroup, Enabled = true },
                    new PropertyDefinition { Name = "ASServerSSL", DisplayName = Strings.ASServerSSL, DataType = DataType.Boolean, DefaultValue =  false.ToString(), Scope = ScopeType.DeviceGroup, Enabled = true },

                    new PropertyDefinition { Name = "EQServerAddress", DisplayName = Strings.EQServerAddress, Required = true, Scope = ScopeType.DeviceGroup, DataType = DataType.String, DefaultValue = GetLocalIpAddress(), UIHint = UIHintType.IPAddress },
                    new PropertyDefinition { Name = "EQServerPort", DisplayName = Strings.EQServerPort, DataType = DataType.Number, DefaultValue =  2939.ToString(), Scope = ScopeType.Device, Enabled = true },
                    new PropertyDefinition { Name = "EQServerSSL", DisplayName = Strings.EQServerSSL, DataType = DataType.Boolean, DefaultValue =  false.ToString(), Scope = ScopeType.Device, Enabled = true },

                    new PropertyDefinition { Name = "EQServer2Address", DisplayName = Strings.EQServer2Address, Scope = ScopeType.DeviceGroup, DataType = DataType.String, DefaultValue = GetLocalIpAddress(), UIHint = UIHintType.IPAddress },
                    new PropertyDefinition { Name = "EQServer2Port", DisplayName = Strings.EQServer2Port, DataType = DataType.Number, DefaultValue =  2939.ToString(), Scope = ScopeType.Device, Enabled = true },
                    new PropertyDefinition { Name = "EQServer2SSL", DisplayName = Strings.EQServer2SSL, DataType = DataType.Boolean, DefaultValue =  false.ToString(), Scope = ScopeType.Device, Enabled = true },

                    new PropertyDefinition { Name = "EQServer3Address", DisplayName = Strings.EQServer3Address, Scope = ScopeType.DeviceGroup, DataType = DataType.String, DefaultValue = GetLocalIpAddress(), UIHint = UIHintType.IPAddress },
                    new PropertyDefinition { Name = "EQServer3Port", DisplayName = Strings.EQServer3Port, DataType = DataType.Number, DefaultValue =  2939.ToString(), Scope = ScopeType.Device, Enabled = true },
                    new PropertyDefinition { Name = "EQServer3SSL", DisplayName = Strings.EQServer3SSL, DataType = DataType.Boolean, DefaultValue =  false.ToString(), Scope = ScopeType.Device, Enabled = true },

                    new PropertyDefinition { Name = "EQServer4Address", DisplayName = Strings.EQServer4Address, Scope = ScopeType.DeviceGroup, DataType = DataType.String, DefaultValue = GetLocalIpAddress(), UIHint = UIHintType.IPAddress },
                    new PropertyDefinition { Name = "EQServer4Port", DisplayName = Strings.EQServer4Port, DataType = DataType.Number, DefaultValue =  2939.ToString(), Scope = ScopeType.Device, Enabled = true },
                    new PropertyDefinition { Name = "EQServer4SSL", DisplayName = Strings.EQServer4SSL, DataType = DataType.Boolean, DefaultValue =  false.ToString(), Scope = ScopeType.Device, Enabled = true },
                }
            };
        }

        private string GetLocalIpAddress()
        {
            var result = string.Empty;
            try
            {
                result = Dns.GetHostEntry(Dns.GetHostName())
                    .AddressList
                    .Where(ip => ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    .Select(ip => ip.ToString())
                    .FirstOrDefault() ?? "";
            }
            catch (Exception ex)
            {
                // The null-conditional is needed because the constructor calls this method before
                // the host assigns Logger.
                Logger?.LogWarning("Samsung Smart UX -> Error getting local IP address: {0}", ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Loads this plugin's own configuration file and casts the named section. A missing
        /// section, or one of a different type, ends up null and raises PluginException, which
        /// Initialization logs and rethrows to the host.
        /// </summary>
        private void PopulateFromConfiguration()
        {
            var config = ConfigurationHelper.GetPluginConfiguration(typeof(SamsungSmartUXDevice));
            configSection = config.GetSection("samsungSmartUXPluginConfiguration") as SamsungSmartUXPluginConfiguration;
            if (configSection == null)
            {
                throw new PluginException("Samsung Smart UX -> Configuration for plugin stubs was not loaded");
            }

            Logger.LogInformation("Samsung Smart UX -> Samsung Smart UX device plugin has been initialized");
            // The configured folder name is only logged. The assignment two lines down replaces it
            // with the folder of the running assembly.
            BinPath = configSection.BinPath;
            Logger.LogInformation("Samsung Smart UX -> Samsung Smart UX Bin Folder Name from Config: " + BinPath);
            Logger.LogInformation("Samsung Smart UX -> Samsung Smart UX Assembly Executing Path : " + Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
            BinPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// Checks the client package's status on the device. When SSL is on, it first contacts the
        /// device to read its certificate. Enabled, Disabled and Unknown give a successful status
        /// with a localized message and the version as a message insertion. Other statuses give a
        /// failed status that carries the enum number, for example NotFound → Code 202, Success
        /// false.
        /// </summary>
        public IDeviceStatus GetStatus(IDevice device)
        {
            IDeviceStatus result = null;

            try
            {
                var deviceContext = new SamsungSmartUXDeviceContext();
                deviceContext.ParseDevice(device);
                if (deviceContext.UseSSL)
                {
                    // The returned thumbprint is discarded here. A thumbprint mismatch raises
                    // SecurityException, which reaches the general catch below, so the method
                    // returns null.
                    ProcessDeviceCertificate(deviceContext, device);
                }
                Logger.LogVerbose("Samsung Smart UX -> Getting application status on device: {0}, thread Id : {1}", device.Address, Thread.CurrentThread.ManagedThreadId);
                string informationDetails;
                var status = GetApplicationStatus(deviceContext, device, out informationDetails, deviceContext.ClientPackage);
                // Unknown counts as success because GetApplicationStatus uses it for protocol
                // errors other than 404 and 401, where the device answered but the state could not
                // be read.
                var success = status == ApplicationStatus.Enabled || status == ApplicationStatus.Disabled || status == ApplicationStatus.Unknown;
                Logger.LogInformation("Samsung Smart UX -> Retrieved application status on device {0}: {1}", device.Address, Enum.GetName(typeof(ApplicationStatus), status));
                if (!success)
                {
                    return new DeviceStatus
                    {
                        Code = (int)status,
                        Message = string.Empty,
                        Success = false
                    };
                }

                var message = string.Empty;
                switch (status)
                {
                    case ApplicationStatus.Enabled:
                        message = Strings.Enabled;
                        break;
                    case ApplicationStatus.Disabled:
                        message = Strings.Disabled;
                        break;
                    case ApplicationStatus.Unknown:
                        message = Strings.Unknown;
                        break;
                }

                result = new DeviceStatus
                {
                    Code = (int)status,
                    Message = message,
                    Success = true
                };

                // Insert version in message
                string messageArgs = string.IsNullOrEmpty(informationDetails) ? "-" : informationDetails;
                result.AdditionalInformation.Add("MessageInsertions", messageArgs);
            }
            catch (Exception ex)
            {
                // A failed TLS handshake shows up as a WebException that wraps an
                // AuthenticationException and is reported as DeviceCertificateInvalid (206). Every
                // other error is only logged and leaves the result null.
                if (ex is WebException && ex.InnerException is System.Security.Authentication.AuthenticationException)
                {
                    Logger.LogError("Samsung Smart UX -> Device certifcate validation failed, details: {0}", ex.InnerException.Message);
                    result = new DeviceStatus
                    {
                        Code = (int)ApplicationStatus.DeviceCertificateInvalid,
                        Message = string.Empty,
                        Success = false
                    };
                }
                else
                {
                    Logger.LogError("Samsung Smart UX -> Cannot get Status on device {0}: {1}", device.Address, ex.Message);
                }
            }

            return result;
        }

        /// <summary>
        /// The host's start-up call. The exception is rethrown after logging so the host learns
        /// that the plugin could not load its configuration.
        /// </summary>
        public void Initialization()
        {
            try
            {
                PopulateFromConfiguration();
                Logger.LogVerbose("Samsung Smart UX -> Samsung Smart UX Plugin Initialized successfully");
            }
            catch (Exception ex)
            {
                Logger.LogError("Samsung Smart UX -> Samsung Smart UX Initialization Failed. Error: {0}", ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Parses the device and the profile, settles the certificate thumbprint to store, runs the
        /// named action, and merges the thumbprint update into the action's result. A WebException
        /// ends as a failed result with a code. Any other exception is wrapped in PluginException
        /// and thrown to the host.
        /// </summary>
        public IDeviceActionResult PerformAction(IDeviceAction actionId, IDevice device, IApplicationProfile applicationProfile, Action<int, string> progressUpdateCallback)
        {
            IDeviceActionResult actionResult = new DeviceActionResult();
            var startMessage = string.Format("Samsung Smart UX -> Performing Action : {0}, Device IP: {1}, Thread ID: {2}", actionId.Name, device.Address, Thread.CurrentThread.ManagedThreadId);
            Logger.LogInformation(startMessage);

            try
            {
                var deviceContext = new SamsungSmartUXDeviceContext();
                deviceContext.ParseDevice(device);

                var appContext = new SamsungSmartUXApplicationContext();
                appContext.ParseApplicationProfile(applicationProfile);

                List<IProperty> updatedProperties = null;
                // Uninstall clears the stored thumbprint. The next SSL contact then takes the
                // first-contact path in ProcessDeviceCertificate and records the device's current
                // certificate again.
                if (actionId.Name == "Uninstall")
                {
                    updatedProperties = new List<IProperty>
                    {
                        new Property
                        {
                            Name = "DeviceCertificateThumbprint",
                            Value = ""
                        }
                    };
                }
                else if (deviceContext.UseSSL)
                {
                    try
                    {
                        // A non-null value means no thumbprint was stored yet. It is then returned
                        // to the host as a property update. A matching thumbprint returns null,
                        // and nothing is updated.
                        var deviceCertificate = ProcessDeviceCertificate(deviceContext, device);
                        if (deviceCertificate != null)
                        {
                            updatedProperties = new List<IProperty>
                            {
                                new Property
                                {
                                    Name = "DeviceCertificateThumbprint",
                                    Value = deviceCertificate
                                }
                            };
                        }
                    }
                    catch (System.Security.SecurityException ex)
                    {
                        // On a thumbprint mismatch the action is not attempted at all. The host
                        // gets DeviceCertificateMismatch (504) for this device.
                        Logger.LogError(ex);
                        actionResult.DeviceId = device.Id;
                        actionResult.Success = false;
                        actionResult.Code = (int)ReturnCode.DeviceCertificateMismatch;
                        return actionResult;
                    }
                }

                // An action name not listed here leaves actionResult as the empty
                // DeviceActionResult created above, and the method still returns it with DeviceId
                // set.
                switch (actionId.Name)
                {
                    case "Install":
                        actionResult = Install(appContext, deviceContext, device);
                        break;
                    case "Uninstall":
                        actionResult = Uninstall(deviceContext, device);
                        break;
                    case "Config":
                        actionResult = Configure(appContext, deviceContext, device);
                        break;
                }

                if (updatedProperties != null)
                {
                    // Install can already carry UpdatedProperties taken from its Uninstall step.
                    // NewValueAlways makes the thumbprint set in this method override a property
                    // of the same name from the action.
                    actionResult.UpdatedProperties = actionResult.UpdatedProperties == null
                        ? updatedProperties
                        : actionResult.UpdatedProperties.MergeProperties(updatedProperties, PropertyMergeOptions.NewValueAlways);
                }

                Logger.LogInformation("Samsung Smart UX -> Performed Action : {0}, Device Ip : {1}, Success : {2}, State :{3}",
                    actionId.Name, device.Address, actionResult.Success, actionResult.Code);
            }
            catch (Exception ex)
            {
                actionResult.Success = false;

                // Only WebExceptions that escape the action methods arrive here. Those methods
                // catch most of their own errors, so this mainly covers Configure and the
                // certificate request.
                if (ex is WebException)
                {
                    if (ex.InnerException is System.Security.Authentication.AuthenticationException)
                    {
                        Logger.LogError("Samsung Smart UX -> Device certifcate validation failed, details: {0}", ex.Message);
                        actionResult.Code = (int)ReturnCode.DeviceCertificateInvalid;
                    }
                    else
                    {
                        Logger.LogError("Samsung Smart UX -> Unable to establish connection to device {0}, error: {1}", device.Address, (ex as WebException).Status);
                        actionResult.Code = (int)ReturnCode.DeviceNotReachable;
                    }
                }
                else
                {
                    Logger.LogError("Samsung Smart UX -> Cannot perform Action: {0} on Device : {1}", actionId.Name, device.Address);
                    throw new PluginException(string.Format("Samsung Smart UX -> Cannot perform Action: {0} on Device : {1}", actionId.Name, device.Address), ex);
                }
            }

            // Set on every path that returns normally, including failed actions, so the host can
            // match the result to its device.
            actionResult.DeviceId = device.Id;
            return actionResult;
        }

        public void Dispose()
        {

        }

        /// <summary>
        /// Install is Uninstall followed by two uploads in a fixed order: the service package, then
        /// the client package. After a 15-second pause it polls until the client reports Enabled,
        /// Disabled or Unknown. A failed upload returns that upload's code. A status poll that
        /// never reaches an expected state throws into the catch, which turns an earlier success
        /// into DeviceInternalServerError (500).
        /// </summary>
        private IDeviceActionResult Install(SamsungSmartUXApplicationContext appContext, SamsungSmartUXDeviceContext deviceContext, IDevice device)
        {
            IDeviceActionResult result = new DeviceActionResult
            {
                Success = false
            };

            // first remove existing installation packages
            var actionResult = Uninstall(deviceContext, device);
            // A failed uninstall is passed on unchanged, so its specific code (for example
            // AuthenticationFailed, 502) reaches the caller and nothing is uploaded.
            if (!actionResult.Success)
            {
                return actionResult;
            }
            else
            {
                result.UpdatedProperties = actionResult.UpdatedProperties; // CAL-2853: Ensure we preserve important updated properties not returned by actual sub installation methods.
            }

            try
            {
                Logger.LogVerbose("Samsung Smart UX -> Started installing service package to device {0}", device.Address);
                // The client package is uploaded only when the service package went in
                // successfully.
                var resultCode = InstallPackage(deviceContext, device, deviceContext.ServicePackage);
                if (resultCode == ReturnCode.Success)
                {
                    Logger.LogVerbose("Samsung Smart UX -> Started installing client package to device {0}", device.Address);
                    resultCode = InstallPackage(deviceContext, device, deviceContext.ClientPackage);
                    if (resultCode == ReturnCode.Success)
                    {
                        result.Success = true;
                        result.Code = (int)ReturnCode.Success;
                        // A fixed wait before polling begins. CheckApplicationStatus then adds up
                        // to StatusRetryCount polls 5 seconds apart.
                        Thread.Sleep(15000);
                        CheckApplicationStatus(deviceContext, device, new List<ApplicationStatus> { ApplicationStatus.Enabled, ApplicationStatus.Disabled, ApplicationStatus.Unknown }, deviceContext.ClientPackage);
                    }
                    else
                    {
                        result.Success = false;
                        result.Code = (int)resultCode;
                        Logger.LogVerbose("Samsung Smart UX -> Failed to install client package to device {0}", device.Address);
                    }
                }
                else
                {
                    result.Success = false;
                    result.Code = (int)resultCode;
                    Logger.LogVerbose("Samsung Smart UX -> Failed to install service package to device {0}", device.Address);
                }
            }
            catch (Exception ex)
            {
                // Reached mainly when CheckApplicationStatus throws, or when a package's metadata
                // can't be read. Success and Code are reset here even though they were already set
                // to success.
                Logger.LogError(GetLogMessage(ex), ex);
                result.Success = false;
                result.Code = (int)ReturnCode.DeviceInternalServerError;
            }

            Logger.LogVerbose("Samsung Smart UX -> Installation of packages to device {0} completed, success: {1}", device.Address, result.Success);

            // With ASExtAuth wiring a full success is reported as SuccessWithWarning (1). Success
            // stays true.
            if (result.Code == (int)ReturnCode.Success && appContext.Wiring == Wiring.ASExtAuth)
            {
                result.Code = (int)ReturnCode.SuccessWithWarning;
            }
            
            return result;
        }

        /// <summary>
        /// Removes only the client package, addressed by the ID read from its APK, and then polls
        /// until the device reports NotFound. The device's 404 counts as success, so installing
        /// onto a device that has no copy yet still proceeds.
        /// </summary>
        private IDeviceActionResult Uninstall(SamsungSmartUXDeviceContext deviceContext, IDevice device)
        {
            IDeviceActionResult result = new DeviceActionResult
            {
                Success = false
            };

            try
            {
                Logger.LogVerbose("Samsung Smart UX -> Started uninstalling client package from device {0}", device.Address);
                var resultCode = UninstallPackage(deviceContext, device, deviceContext.ClientPackage);
                // ApplicationNotFound comes from UninstallPackage's 404 mapping, which is the
                // normal answer when nothing is installed.
                if ((resultCode == ReturnCode.ApplicationNotFound) || (resultCode == ReturnCode.Success))
                {
                    result.Success = true;
                    result.Code = (int)ReturnCode.Success;
                    CheckApplicationStatus(deviceContext, device, new List<ApplicationStatus> { ApplicationStatus.NotFound }, deviceContext.ClientPackage);
                }
                else
                {
                    result.Success = false;
                    result.Code = (int)resultCode;
                    Logger.LogVerbose("Samsung Smart UX -> Failed to uninstall client package to device {0}", device.Address);
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                Logger.LogError(GetLogMessage(ex), ex);
                result.Code = (int)ReturnCode.DeviceInternalServerError;
            }

            Logger.LogVerbose("Samsung Smart UX -> Uninstallation of packages from device {0} completed, success: {1}", device.Address, result.Success);

            return result;
        }

        /// <summary>
        /// Uploads one APK as multipart form data with field name "file" to apkupdate.cgi on the
        /// device address, using HTTP Basic authentication. An HTTP 200 counts as success only if
        /// the JSON body's "result" is "success" in any letter case. For example,
        /// {"result":"Success"} gives Success and {"result":"error"} gives
        /// DeviceInternalServerError. A body that is not JSON, or has no "result", throws and also
        /// ends as 500.
        /// </summary>
        private ReturnCode InstallPackage(SamsungSmartUXDeviceContext deviceContext, IDevice device, string packagePath)
        {
            var packageFileName = Path.GetFileName(packagePath);

            Logger.LogVerbose("Samsung Smart UX -> Started installing package {1} to device {0}", device.Address, packageFileName);

            // The device address is used as given. The scheme follows DeviceUseSSL, and no port is
            // added, so the address has to carry one if the device needs it.
            var appManagementUrl = string.Format("{0}://{1}/solution/apkupdate.cgi", deviceContext.UseSSL ? "https" : "http", device.Address);
            ReturnCode result;
            HttpClient httpClient = null;
            try
            {
                httpClient = new HttpClient(new WebRequestHandler
                {
                    ServerCertificateValidationCallback = CertificateValidation.Handler
                }); 
                // Builds the Basic credential by hand. For example, "admin:pw" encodes to
                // "YWRtaW46cHc=". Encoding.Default is the machine's ANSI code page, so the bytes
                // of non-ASCII passwords depend on that machine.
                var credentials = device.Username + ":" + device.Password;
                credentials = Convert.ToBase64String(Encoding.Default.GetBytes(credentials));
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", credentials);
                // FileShare.ReadWrite lets the upload read a package that another process still
                // holds open.
                using (var fileStream = new FileStream(packagePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var multiForm = new MultipartFormDataContent
                {
                    {new StreamContent(fileStream), "file", packageFileName}
                })
                {
                    // Blocking on .Result wraps failures as AggregateException →
                    // HttpRequestException → WebException. That is why the catch below looks two
                    // InnerException levels down.
                    var response = httpClient.PostAsync(appManagementUrl, multiForm).Result;
                    switch (response.StatusCode)
                    {
                        case HttpStatusCode.OK:
                            var responseContent = response.Content.ReadAsStringAsync().Result;                            
                            // The body is doubled at every brace because the logger treats its
                            // first argument as a format string. A raw JSON brace would break the
                            // formatting.
                            Logger.LogVerbose("Samsung Smart UX -> Installation of package {0} to device {1} completed, response: {2}", packageFileName, device.Address, responseContent.Replace("{","{{").Replace("}","}}"));

                            if (!string.IsNullOrEmpty(responseContent) && "success".Equals(JObject.Parse(responseContent)["result"].ToString(), StringComparison.CurrentCultureIgnoreCase))
                            {
                                result = ReturnCode.Success;
                            }
                            else
                            {
                                result = ReturnCode.DeviceInternalServerError;
                            }

                            break;
                        case HttpStatusCode.Unauthorized:
                            result = ReturnCode.AuthenticationFailed;
                            break;
                        default:
                            result = ReturnCode.DeviceInternalServerError;
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(GetLogMessage(ex), ex);
                result = ReturnCode.DeviceInternalServerError;
                // Only a connect failure at exactly that nesting depth becomes DeviceNotReachable
                // (503). Every other error stays 500.
                if (ex.InnerException != null && ex.InnerException.InnerException is WebException && (ex.InnerException.InnerException as WebException).Status == WebExceptionStatus.ConnectFailure)
                {
                    result = ReturnCode.DeviceNotReachable;
                }
            }
            finally
            {
                httpClient?.Dispose();
            }

            Logger.LogVerbose("Samsung Smart UX -> Installation of package {0} to device {1} completed, result: {2}", packageFileName, device.Address, result);
            
            return result;
        }

        /// <summary>
        /// Sends an HTTP DELETE for the application ID to the device's management URI. The ID joins
        /// the package's VendorRegId and AppRegId, for example "V1" and "A2" give ".../V1_A2". This
        /// happens outside the try, so a package whose metadata can't be read throws to the caller,
        /// which maps it to 500.
        /// </summary>
        private ReturnCode UninstallPackage(SamsungSmartUXDeviceContext deviceContext, IDevice device, string packagePath)
        {
            ReturnCode result;
            var metadata = new Dictionary<string, string>();
            ProcessTemplate(ref metadata, packagePath);
            var appId = string.Format("{0}_{1}", metadata["VendorRegId"], metadata["AppRegId"]);

            var appManagementUrl = deviceContext.AppManagementUri + "/" + appId;
            var packageFileName = Path.GetFileName(packagePath);
            Logger.LogVerbose("Samsung Smart UX -> Started uninstalling package {1} from device {0}", device.Address, packageFileName);

            try
            {
                // NetworkCredential lets WebRequest answer the device's authentication challenge,
                // unlike the preset Basic header in InstallPackage.
                var webRequest = WebRequest.Create(appManagementUrl);
                webRequest.Method = "DELETE";
                webRequest.Credentials = new NetworkCredential(device.Username, device.Password);
                var response = (HttpWebResponse)webRequest.GetResponse();

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    result = ReturnCode.Success;
                }
                else
                {
                    result = ReturnCode.DeviceInternalServerError;
                }
                response.Close();
            }
            catch (Exception ex)
            {
                var webException = ex as WebException;
                // HttpWebRequest throws a ProtocolError WebException for non-success statuses, so
                // 403, 404 and 401 are mapped here rather than from the StatusCode check above.
                if (webException != null && webException.Status == WebExceptionStatus.ProtocolError)
                {
                    var response = (HttpWebResponse)webException.Response;
                    switch (response.StatusCode)
                    {
                        case HttpStatusCode.Forbidden:
                            result = ReturnCode.AccessForbidden;
                            break;
                        case HttpStatusCode.NotFound:
                            result = ReturnCode.ApplicationNotFound;
                            break;
                        case HttpStatusCode.Unauthorized:
                            result = ReturnCode.AuthenticationFailed;
                            break;
                        default:
                            result = ReturnCode.DeviceInternalServerError;
                            break;
                    }
                    response.Close();
                }
                else if (webException != null && webException.Status == WebExceptionStatus.ConnectFailure)
                {
                    // A connect failure returns 503 without logging an error here. The callers'
                    // verbose log records the result.
                    result = ReturnCode.DeviceNotReachable;
                }
                else
                {
                    Logger.LogError(GetLogMessage(ex), ex);
                    result = ReturnCode.DeviceInternalServerError;
                }
            }

            Logger.LogVerbose("Samsung Smart UX -> Uninstallation of package {0} from device {1} completed, result: {2}", packageFileName, device.Address, result);

            return result;
        }

        /// <summary>
        /// Polls the device until its status is one of the expected values, with a 5-second pause
        /// after each miss. It throws when the last status read is still not expected. The do-while
        /// always queries at least once. For example, with StatusRetryCount 3 and no match, it
        /// makes 3 queries and waits 15 s in total before throwing.
        /// </summary>
        private void CheckApplicationStatus(SamsungSmartUXDeviceContext deviceContext, IDevice device, List<ApplicationStatus> appStatus, string packagePath)
        {
            // The joined names, such as "Enabled,Disabled,Unknown", are used only in log and
            // exception messages.
            var statusName = string.Join(",", appStatus.Select(s => Enum.GetName(typeof(ApplicationStatus), s)));

            var metadata = new Dictionary<string, string>();
            ProcessTemplate(ref metadata, packagePath);
            // The ID is worked out once and passed to every poll, so the APK is not reopened on
            // each request.
            var appId = string.Format("{0}_{1}", metadata["VendorRegId"], metadata["AppRegId"]);

            Logger.LogInformation("Samsung Smart UX -> Started polling device for expected application {1} status: {0}", statusName, appId);

            var retryCount = 0;
            ApplicationStatus currentStatus;
            do
            {
                string versionName;
                currentStatus = GetApplicationStatus(deviceContext, device, out versionName, packagePath, appId);
                if (appStatus.Contains(currentStatus))
                {
                    break;
                }                

                Thread.Sleep(5000);
                retryCount++;
                Logger.LogVerbose("Samsung Smart UX -> Still waiting for expected application status - Current status: {0}", Enum.GetName(typeof(ApplicationStatus), currentStatus));
            }
            while (retryCount < configSection.StatusRetryCount);

            // The loop can also end by exhausting its retries, so the last status read decides
            // whether this throws.
            if (!appStatus.Contains(currentStatus))
            {
                Logger.LogError("Samsung Smart UX -> Failed to get expected status: {0} - Current status: {1}", statusName, Enum.GetName(typeof(ApplicationStatus), currentStatus));
                throw new Exception(string.Format("Samsung Smart UX -> Failed to get expected status: {0} - Current status: {1}", statusName, Enum.GetName(typeof(ApplicationStatus), currentStatus)));
            }

            Logger.LogInformation("Samsung Smart UX -> Finished polling for application {1} status: {0}", Enum.GetName(typeof(ApplicationStatus), currentStatus), appId);
        }

        /// <summary>
        /// Sends a GET for the application ID and expects an XML reply. It takes the version from
        /// the first version element and the status from the first status element, for example
        /// &lt;status&gt;enabled&lt;/status&gt; → Enabled. When appId is null or empty, the ID is
        /// read from the package. A reply missing those elements, or with an unknown status text,
        /// throws to the caller.
        /// </summary>
        private ApplicationStatus GetApplicationStatus(SamsungSmartUXDeviceContext deviceContext, IDevice device, out string version, string packagePath, string appId = null)
        {
            version = string.Empty;
            if (string.IsNullOrEmpty(appId))
            {
                var metadata = new Dictionary<string, string>();
                ProcessTemplate(ref metadata, packagePath);
                appId = string.Format("{0}_{1}", metadata["VendorRegId"], metadata["AppRegId"]);
            }

            var url = deviceContext.AppManagementUri + "/" + appId;

            try
            {
                var webRequest = WebRequest.Create(url);
                webRequest.Method = "GET";
                webRequest.Credentials = new NetworkCredential(device.Username, device.Password);
                var response = (HttpWebResponse)webRequest.GetResponse();

                using (var receiveStream = response.GetResponseStream())
                {
                    var readStream = new StreamReader(receiveStream);
                    var responseXml = readStream.ReadToEnd();
                    var doc = new XmlDocument();
                    doc.LoadXml(responseXml);
                    version = doc.GetElementsByTagName("version")[0].InnerText; // CAL-1745: Legacy: 'buildversion' - Use <version> instead
                    // Enum.Parse also accepts a numeric string, so a reply of "200" would parse as
                    // Enabled.
                    var status = (ApplicationStatus)Enum.Parse(typeof(ApplicationStatus), doc.GetElementsByTagName("status")[0].InnerText, true);

                    return status;
                }
            }
            catch (WebException ex)
            {
                Logger.LogError(ex);
                if (ex.Status == WebExceptionStatus.ProtocolError)
                {
                    // Disposing the error response frees the connection. Protocol errors other
                    // than 404 and 401 fall through to Unknown.
                    using (ex.Response)
                    {
                        if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.NotFound)
                        {
                            return ApplicationStatus.NotFound;
                        }

                        if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.Unauthorized)
                        {
                            return ApplicationStatus.AuthenticationError;
                        }
                    }
                }
                else if (ex.Status == WebExceptionStatus.ConnectFailure)
                {
                    // Only a connect failure is reported as Unreachable. Time-outs,
                    // name-resolution errors and the like become Unknown.
                    return ApplicationStatus.Unreachable;
                }

                return ApplicationStatus.Unknown;
            }
        }

        /// <summary>
        /// Follows the InnerException chain to its innermost exception. Wrapped network errors are
        /// therefore logged with the underlying cause, for example a WebException's text rather
        /// than the AggregateException's.
        /// </summary>
        private static string GetLogMessage(Exception ex)
        {
            var baseException = ex;
            while (baseException.InnerException != null)
            {
                baseException = baseException.InnerException;
            }

            return baseException.Message;
        }
		
		/// <summary>
		/// Configures the device over WebDAV using file presence as the protocol. If
		/// server.config.txt exists, the device is still busy and the result is
		/// DeviceBeingConfigured (511). Otherwise the JSON configuration is written there and the
		/// file is polled until the device removes it. A failed.txt left behind signals rejection,
		/// and its text is logged before it is deleted. Only a removed config file with no
		/// failed.txt gives Success.
		/// </summary>
		private IDeviceActionResult Configure(SamsungSmartUXApplicationContext appContext, SamsungSmartUXDeviceContext deviceContext, IDevice device)
        {
            Logger.LogVerbose("Samsung Smart UX -> Started configuration on device {0}", device.Address);

            // Plain HTTP on port 8088 is used whether or not DeviceUseSSL is set.
            var url = string.Format("http://{0}:8088/webdav/download/", device.Address);
            var clientOptions = new WebDavClientParams
            {
                BaseAddress = new Uri(url),
                Credentials = new NetworkCredential(device.Username, device.Password)
            };
            var client = new WebDavClient(clientOptions);
            PropfindResponse response;
            try
            {
                response = client.Propfind(url + "server.config.txt").Result;
            }
            catch (Exception ex)
            {
                // Unwraps the .Result AggregateException and then the HttpRequestException to
                // reach the WebException. A connect failure gives DeviceNotReachable (503); every
                // other error gives DeviceInternalServerError (500).
                if (ex is AggregateException)
                {
                    ex = ex.InnerException;
                }

                if (ex is HttpRequestException)
                {
                    ex = ex.InnerException;
                }

                var offline = false;
                if (ex is WebException)
                {
                    var webEx = ex as WebException;
                    offline = webEx.Status == WebExceptionStatus.ConnectFailure;
                    Logger.LogError("Samsung Smart UX -> Unable to establish WebDAV connection to device {0}, error: {1} ", device.Address, webEx.Status);
                }

                return new DeviceActionResult
                {
                    Success = false,
                    Code = offline ? (int)ReturnCode.DeviceNotReachable : (int)ReturnCode.DeviceInternalServerError,
                    DeviceId = device.Id
                };
            }

            // Any answer other than 404, including a 207 multi-status for an existing file, counts
            // as a configuration still in progress.
            var configInProgress = (response.StatusCode != 404);
            if (configInProgress)
            {
                return new DeviceActionResult
                {
                    Success = false,
                    Code = (int)ReturnCode.DeviceBeingConfigured,
                    DeviceId = device.Id
                };
            }

            // Serializes to an object with the wiring, commtimeout and eqserver keys. The wiring
            // is the Wiring value's text, with "|DEBUG" appended when EnableDebugLog is on, for
            // example "EQIntAuth|DEBUG".
            var data = new
            {
                wiring = appContext.Wiring + (deviceContext.EnableDebugLog ? "|DEBUG" : string.Empty),
                commtimeout = configSection.CommunicationTimeout,
                eqserver = appContext.ServerEndpoints
            };

            var requestJson = JsonConvert.SerializeObject(data);
            // Doubled braces keep the JSON from being read as format placeholders by the logger.
            Logger.LogVerbose("Samsung Smart UX -> Sending configuration to device {0}: {1}", device.Address, requestJson.Replace("{", "{{").Replace("}", "}}"));

            var content = new MemoryStream(Encoding.UTF8.GetBytes(requestJson));
            var configResponse = client.PutFile(url + "server.config.txt", content, "text/plain").Result;
            // Only 201 Created counts as sent. Any other status, 204 included, ends at the final
            // 500 result.
            if (configResponse.StatusCode == 201)
            {
                Logger.LogVerbose("Samsung Smart UX -> Completed sending configuration to device {0}", device.Address);

                // Check for server success status
                var retryCount = 0;
                // Marks the configuration as pending, so it stays pending when every poll throws
                // or the file never goes away.
                configInProgress = true;
                do
                {
                    try
                    {
                        // The counter is incremented before the request, so attempts that throw
                        // also count. There are at most ConfigureRetryCount PROPFINDs, for example
                        // 12 attempts spread over about a minute.
                        retryCount++;
                        response = client.Propfind(url + "server.config.txt").Result;
                        configInProgress = (response.StatusCode != 404);
                        if (!configInProgress)
                        {
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError("Samsung Smart UX -> Failed to detect configuration processing on device {0}, error: {1} ", device.Address, ex.Message);
                    }

                    Thread.Sleep(5000);
                } while (retryCount < configSection.ConfigureRetryCount);

                // Checked whatever the polling outcome. This request has no try/catch, and a
                // failure reaches PerformAction as an AggregateException, which is rethrown there
                // as PluginException.
                var configFailed = (client.Propfind(url + "failed.txt").Result.StatusCode != 404);
                if (!configInProgress)
                {
                    if (!configFailed)
                    {
                        Logger.LogVerbose("Samsung Smart UX -> Configure device {0} succeeded", device.Address);

                        return new DeviceActionResult
                        {
                            Success = true,
                            Code = (int)ReturnCode.Success,
                            DeviceId = device.Id
                        };
                    }
                    else
                    {
                        Logger.LogError("Samsung Smart UX -> Failed to configure device {0}", device.Address);

                        // Reading the failure text is best effort. A problem here only logs a
                        // warning and does not stop the cleanup below.
                        try
                        {
                            string text;
                            using (var reader = new StreamReader(client.GetRawFile(url + "failed.txt").Result.Stream))
                            {
                                text = reader.ReadToEndAsync().Result;
                            }
                            if (!string.IsNullOrEmpty(text))
                            {
                                Logger.LogVerbose("Samsung Smart UX -> Failed to configure device {0}, details: {1}", device.Address, text);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.LogWarning("Samsung Smart UX -> Failed to retrieve failure details on device {0}, error: {1} ", device.Address, ex.Message);
                        }

                        // Deleting failed.txt keeps a stale marker from turning the next
                        // configuration attempt into a failure. A WebDAV DELETE answers 204 No
                        // Content on success.
                        if (client.Delete(url + "failed.txt").Result.StatusCode == 204)
                        {
                            Logger.LogVerbose("Samsung Smart UX -> Clear failure details on device {0} succeeded", device.Address);
                        }
                        else
                        {
                            Logger.LogError("Samsung Smart UX -> Failed to clear failure details on device {0} ", device.Address);
                        }
                    }
                }
                else
                {
                    // The device still held server.config.txt after every poll, so the
                    // configuration is reported as failed with 500.
                    Logger.LogError("Samsung Smart UX -> Failed to process configuration on device {0} ", device.Address);
                }
            }
            else
            {
                Logger.LogError("Samsung Smart UX -> Failed to send configuration to device {0}, result: {1}", device.Address, configResponse.StatusCode);
            }

            // Every failure after the upload attempt (rejected, unfinished or unsent) ends here as
            // DeviceInternalServerError (500).
            return new DeviceActionResult
            {
                Success = false,
                Code = (int)ReturnCode.DeviceInternalServerError,
                DeviceId = device.Id
            };
        }

        /// <summary>
        /// The host limits package uploads to the apk extension and to at most 8 × 1024 × 1024 =
        /// 8,388,608 bytes.
        /// </summary>
        public string AllowedExtensions
        {
            get { return "apk"; }
        }

        public long MaximumFileSize
        {
            get { return 8 * 1024 * 1024; }
        }

        /// <summary>
        /// Annotates each listed file with a group and the package metadata read from its APK. A
        /// .apk file starts in the client group and moves to the service group when the nested
        /// service archive was found, or to the invalid group when parsing failed. Folders are left
        /// as they are. A null or empty list comes back as a new empty list.
        /// </summary>
        public List<IFolderItem> ProcessFolderItems(List<IFolderItem> items)
        {
            if ((items == null) || (items.Count <= 0))
            {
                items = new List<IFolderItem>();
            }

            foreach (var item in items.Where(i => !i.IsFolder))
            {
                if (item.FullPath.EndsWith(".apk", StringComparison.CurrentCultureIgnoreCase))
                {
                    item.Group = Strings.ClientPackages;
                }

                var metadata = item.Metadata;
                // ProcessTemplate may replace the local reference with a new dictionary, or set it
                // to null when the APK could not be parsed. The null case is what marks the item
                // invalid below.
                ProcessTemplate(ref metadata, item.FullPath);
                if (item.Metadata == null)
                {
                    item.Metadata = new Dictionary<string, string>();
                }

                if (metadata == null)
                {
                    item.Group = Strings.InvalidPackages;
                }
                else
                {
                    // Only these four keys are copied into the item's metadata. The rest of what
                    // app.xml yields is left out.
                    if (metadata.ContainsKey("Name"))
                    {
                        item.Metadata["Name"] = metadata["Name"];
                    }

                    if (metadata.ContainsKey("Version"))
                    {
                        item.Metadata["Version"] = metadata["Version"];
                    }

                    if (metadata.ContainsKey("VendorRegId"))
                    {
                        item.Metadata["VendorRegId"] = metadata["VendorRegId"];
                    }

                    if (metadata.ContainsKey("AppRegId"))
                    {
                        item.Metadata["AppRegId"] = metadata["AppRegId"];
                    }

                    // ProcessTemplate sets ServicePackage only when app.xml came from the nested
                    // SPX.par, so this overrides the client group set earlier.
                    if (metadata.ContainsKey("ServicePackage"))
                    {
                        item.Group = Strings.ServicePackages;
                    }
                }
            }

            return items;
        }

        /// <summary>
        /// Rebuilds the option lists of the two package properties from the current .apk files,
        /// clearing them first so deleted files drop out. Each option stores the full path as its
        /// value and shows "file - name (version)", for example "player.apk - Player (1.2)". When
        /// neither property is present, the definitions come back untouched as a new list.
        /// </summary>
        public List<IPropertyDefinition> ProcessPropertyDefinitions(List<IFolderItem> items, List<IPropertyDefinition> propertyDefinitions)
        {
            var properties = propertyDefinitions ?? new List<IPropertyDefinition>();
            var clientPackageProperty = properties.FirstOrDefault(p => p.Name.Equals("DeviceClientPackage"));
            var servicePackageProperty = properties.FirstOrDefault(p => p.Name.Equals("DeviceServicePackage"));
            if ((clientPackageProperty == null) && (servicePackageProperty == null))
            {
                return properties.ToList();
            }

            if (clientPackageProperty != null)
            {
                // SelectOptions is assumed to be non-null. The constructor's definitions start it
                // as an empty list.
                clientPackageProperty.SelectOptions.Clear();
            }

            if (servicePackageProperty != null)
            {
                servicePackageProperty.SelectOptions.Clear();
            }

            if ((items == null) || (items.Count <= 0))
            {
                items = new List<IFolderItem>();
            }

            foreach (var item in items.Where(i => !i.IsFolder).Where(item => item.FullPath.EndsWith(".apk", StringComparison.CurrentCultureIgnoreCase)))
            {
                var metadata = new Dictionary<string, string>();
                var fileName = Path.GetFileName(item.FullPath);
                ProcessTemplate(ref metadata, item.FullPath);
                if (metadata != null)
                {
                    var name = string.Empty;
                    var version = string.Empty;
                    if (metadata.ContainsKey("Name"))
                    {
                        name = metadata["Name"];
                    }

                    if (metadata.ContainsKey("Version"))
                    {
                        version = metadata["Version"];
                    }

                    // ProcessTemplate keeps exactly one of AppPackage and ServicePackage, so each
                    // APK is offered in just one of the two lists. An APK whose metadata is null
                    // or has neither marker is offered in neither list.
                    if ((clientPackageProperty != null) && metadata.ContainsKey("AppPackage"))
                    {
                        clientPackageProperty.SelectOptions.Add(new PropertyOption
                        {
                            Name = item.FullPath,
                            DisplayName = string.Format("{0} - {1} ({2})", fileName, name, version)
                        });
                    }

                    if ((servicePackageProperty != null) && metadata.ContainsKey("ServicePackage"))
                    {
                        servicePackageProperty.SelectOptions.Add(new PropertyOption
                        {
                            Name = item.FullPath,
                            DisplayName = string.Format("{0} - {1} ({2})", fileName, name, version)
                        });
                    }
                }
            }

            return properties.ToList();
        }

        /// <summary>
        /// The file-management hooks take no action. Package metadata is read whenever items are
        /// listed, through ProcessFolderItems and ProcessPropertyDefinitions.
        /// </summary>
        public void OnBeforeDeleteFolderItem(IFolderItem item)
        {

        }

        public void OnAfterUploadFolderItem(IFolderItem item)
        {
        }

        public void OnBeforeRenameFolderItem(IFolderItem item, string newName)
        {
        }

        /// <summary>
        /// Opens an .apk as a zip file and looks first for assets/smartux/app.xml, which marks a
        /// client package with an AppPackage entry. Failing that, it looks in the nested archive
        /// assets/install/SPX.par for app.xml, which marks a service package with a ServicePackage
        /// entry. Either marker holds the package path. Entry names must match exactly, case
        /// included. Non-APK paths and APKs with neither entry leave metadata as passed in. Any
        /// exception is logged and sets metadata to null.
        /// </summary>
        private void ProcessTemplate(ref Dictionary<string, string> metadata, string fullPath)
        {
            try
            {
                // Path.GetExtension returns ".apk" with the dot, so the comparison checks the
                // ending and ignores letter case.
                if (string.IsNullOrEmpty(fullPath) || !Path.GetExtension(fullPath).EndsWith("apk", StringComparison.CurrentCultureIgnoreCase))
                {
                    return;
                }

                using (var packageStream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var packageArchive = new ZipArchive(packageStream, ZipArchiveMode.Read))
                {
                    var propertiesEntry = packageArchive.Entries.FirstOrDefault(e => e.FullName.Equals("assets/smartux/app.xml"));
                    if (propertiesEntry != null)
                    {
                        using (var entryStream = propertiesEntry.Open())
                        using (var entryReader = new StreamReader(entryStream, Encoding.UTF8))
                        {
                            metadata = ProcessPropertiesFile(entryReader);
                            // The marker key is forced to match where app.xml was found. This
                            // keeps a stray ServicePackage element in a client package's app.xml
                            // from moving it to the service list.
                            if (metadata.ContainsKey("ServicePackage"))
                            {
                                metadata.Remove("ServicePackage");
                            }

                            if (!metadata.ContainsKey("AppPackage"))
                            {
                                metadata.Add("AppPackage", fullPath);
                            }
                            else
                            {
                                metadata["AppPackage"] = fullPath;
                            }
                        }

                        // A top-level app.xml takes precedence; SPX.par is not examined for such
                        // packages.
                        return;
                    }

                    var parEntry = packageArchive.Entries.FirstOrDefault(e => e.FullName.Equals("assets/install/SPX.par"));
                    if (parEntry != null)
                    {
                        using (var entryStream = parEntry.Open())
                        using (var parArchive = new ZipArchive(entryStream, ZipArchiveMode.Read))
                        {
                            var parPropertiesEntry = parArchive.Entries.FirstOrDefault(e => e.FullName.Equals("app.xml"));
                            if (parPropertiesEntry != null)
                            {
                                using (var parPropertiesStream = parPropertiesEntry.Open())
                                using (var parPropertiesReader = new StreamReader(parPropertiesStream, Encoding.UTF8))
                                {
                                    metadata = ProcessPropertiesFile(parPropertiesReader);
                                    // Same rule in reverse: an AppPackage element inside the
                                    // service archive's app.xml is dropped so the package is
                                    // listed only as a service package.
                                    if (metadata.ContainsKey("AppPackage"))
                                    {
                                        metadata.Remove("AppPackage");
                                    }

                                    if (!metadata.ContainsKey("ServicePackage"))
                                    {
                                        metadata.Add("ServicePackage", fullPath);
                                    }
                                    else
                                    {
                                        metadata["ServicePackage"] = fullPath;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Samsung Smart UX -> Unable to parse APK package: {0}\r\nError: {1}", fullPath, ex.Message);
                metadata = null;
            }
        }

        /// <summary>
        /// Flattens the root element's leaf children into a name-to-text dictionary. For example,
        /// &lt;app&gt;&lt;Name&gt;Player&lt;/Name&gt;&lt;Version&gt;1.2&lt;/Version&gt;&lt;/app&gt;
        /// gives {Name: Player, Version: 1.2}. Elements with children are skipped, apart from the
        /// Secret element found by the absolute XPath /Remote/Secret, which is stored under
        /// OAuthSecret. Two leaf children with the same name make ToDictionary throw, and
        /// ProcessTemplate then sets the metadata to null.
        /// </summary>
        private static Dictionary<string, string> ProcessPropertiesFile(StreamReader reader)
        {
            var xElement = XElement.Parse(reader.ReadToEnd());
            var metadata = xElement.Elements().Where(element => !element.HasElements).Select(element => new KeyValuePair<string, string>(element.Name.ToString(), element.Value)).ToDictionary(x => x.Key, x => x.Value);
            var secretElement = xElement.XPathSelectElement("/Remote/Secret");
            if (secretElement != null)
            {
                metadata["OAuthSecret"] = secretElement.Value;
            }

            return metadata;
        }

        /// <summary>
        /// The device and device-group hooks return a copy of the current properties with nothing
        /// hidden. Only the application-profile hooks filter by wiring.
        /// </summary>
        public List<IProperty> OnDevicePropertyChange(IDevice device, IApplicationProfile appProfile, string changedProperty)
        {
            return FilterProperties(device.Properties);
        }

        public List<IProperty> OnDeviceGroupPropertyChange(IDeviceGroup deviceGroup, IApplicationProfile appProfile, string changedProperty)
        {
            return FilterProperties(deviceGroup.Properties);
        }

        /// <summary>
        /// Called when AppWiring changes (it is the only profile property with a change event).
        /// Re-filtering here updates which endpoint fields the editor shows.
        /// </summary>
        public List<IProperty> OnApplicationProfilePropertyChange(IApplicationProfile appProfile, string changedProperty)
        {
            return FilterAppProperties(appProfile.Properties);
        }

        public List<IProperty> OnBeforeValidateDeviceProperties(IDevice device, IApplicationProfile appProfile)
        {
            return FilterProperties(device.Properties);
        }

        public List<IProperty> OnBeforeValidateDeviceGroupProperties(IDeviceGroup deviceGroup, IApplicationProfile appProfile)
        {
            return FilterProperties(deviceGroup.Properties);
        }

        public List<IProperty> OnBeforeValidateApplicationProfileProperties(IApplicationProfile appProfile)
        {
            return FilterAppProperties(appProfile.Properties);
        }

        public List<IProperty> OnEditDevice(IDevice device, IApplicationProfile appProfile)
        {
            return FilterProperties(device.Properties);
        }

        public List<IProperty> OnEditDeviceGroup(IDeviceGroup deviceGroup, IApplicationProfile appProfile)
        {
            return FilterProperties(deviceGroup.Properties);
        }

        public List<IProperty> OnEditApplicationProfile(IApplicationProfile appProfile)
        {
            return FilterAppProperties(appProfile.Properties);
        }

        /// <summary>
        /// Hides endpoint fields by the AppWiring value. An empty value hides both the AS and the
        /// EQ settings, ASExtAuth hides the EQ ones and EQIntAuth hides the AS ones. ASEQIntAuth,
        /// or any other value, hides nothing. Without an AppWiring property, the copied list is
        /// returned unchanged.
        /// </summary>
        private static List<IProperty> FilterAppProperties(IEnumerable<IProperty> appProperties)
        {
            var properties = appProperties.ToList();
            var appWiringProperty = properties.FirstOrDefault(p => p.Name.Equals("AppWiring"));
            if (appWiringProperty != null)
            {
                if (string.IsNullOrEmpty(appWiringProperty.Value))
                {
                    // AppWiring is found by the property's own Name, but the lists are matched
                    // against p.Definition.Name, so each property has to carry its definition.
                    Helper.HideAll(properties, p => HideOnAS.Contains(p.Definition.Name));
                    Helper.HideAll(properties, p => HideOnEQ.Contains(p.Definition.Name));
                }
                else if (appWiringProperty.Value.Equals(Wiring.ASExtAuth.ToString()))
                {
                    Helper.HideAll(properties, p => HideOnAS.Contains(p.Definition.Name));
                }
                else if (appWiringProperty.Value.Equals(Wiring.EQIntAuth.ToString()))
                {
                    Helper.HideAll(properties, p => HideOnEQ.Contains(p.Definition.Name));
                }
            }

            return properties;
        }

        /// <summary>
        /// Returns a new list with the same properties and no filtering, so the hooks above never
        /// hand the host back its own collection.
        /// </summary>
        private static List<IProperty> FilterProperties(IEnumerable<IProperty> properties)
        {
            return properties.ToList();
        }


        /// <summary>
        /// Makes a GET to the management URI only to complete a TLS handshake, then reads the
        /// certificate the connection used. With no stored thumbprint it returns the certificate's
        /// hex thumbprint for the caller to store. A matching thumbprint returns null, and a
        /// different one throws SecurityException. The comparison is exact and case-sensitive, so
        /// the stored value must have the same form that X509Certificate2.Thumbprint produces.
        /// </summary>
        private static string ProcessDeviceCertificate(SamsungSmartUXDeviceContext deviceContext, IDevice device)
        {
            var webRequest = (HttpWebRequest)WebRequest.Create(deviceContext.AppManagementUri);
            webRequest.Method = "GET";
            webRequest.ServerCertificateValidationCallback = CertificateValidation.Handler;
            webRequest.Credentials = new NetworkCredential(device.Username, device.Password);
            // The response is closed at once because only the completed handshake matters. After
            // it, ServicePoint exposes the certificate used on that connection.
            webRequest.GetResponse().Close();

            var cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(webRequest.ServicePoint.Certificate);
            var thumbprint = cert.Thumbprint;
            if (string.IsNullOrEmpty(deviceContext.CertificateThumbprint))
            {
                return thumbprint;
            }

            if (!deviceContext.CertificateThumbprint.Equals(thumbprint))
            {
                throw new System.Security.SecurityException(string.Format("Samsung Smart UX -> Certificate mismatch for device {0}", device.Address));
            }

            return null;
        }
    }
}
