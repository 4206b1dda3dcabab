/*
 * What the plug-in needs to know of one device: read from the device's own properties (those the
 * SamsungSmartUXDevice constructor defines) and its address.
 */
using System;
using System.Linq;
using QuaveVio.DeviceManagement.Contracts;

namespace QuaveVio.DeviceManagement.Plugins.Samsung.SmartUX
{
    internal class SamsungSmartUXDeviceContext
    {
        internal bool UseSSL { get; set; }

        internal bool EnableDebugLog { get; set; }

        internal string ClientPackage { get; set; }

        internal string ServicePackage { get; set; }

        internal string CertificateThumbprint { get; set; }

        /// <summary>
        /// The device's app-management address; "/{VendorRegId}_{AppRegId}" names one app under it.
        /// </summary>
        internal string AppManagementUri { get; set; }

        public void ParseDevice(IDevice device)
        {
            var properties = (device.Properties ?? Enumerable.Empty<IProperty>()).ToList();
            Func<string, string> value = name => properties.Where(p => p.Name == name).Select(p => p.Value).FirstOrDefault();
            bool flag;

            UseSSL = bool.TryParse(value("DeviceUseSSL"), out flag) && flag;
            EnableDebugLog = bool.TryParse(value("EnableDebugLog"), out flag) && flag;
            ClientPackage = value("DeviceClientPackage");
            ServicePackage = value("DeviceServicePackage");
            CertificateThumbprint = value("DeviceCertificateThumbprint");
            AppManagementUri = string.Format("{0}://{1}/solution/application", UseSSL ? "https" : "http", device.Address);
        }
    }
}
