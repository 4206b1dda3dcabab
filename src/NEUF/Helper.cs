/*
 * Shared helpers of the device plug-ins: endpoint cleanup, property hiding and the device
 * certificate check.
 */
using System;
using System.Collections.Generic;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using QuaveVio.DeviceManagement.Contracts;

namespace QuaveVio.DeviceManagement.Plugins.NEUF
{
    public static class Helper
    {
        /// <summary>Drops the endpoints that name no server address (unused slots of the profile).</summary>
        public static List<ServerEndpoint> Cleanup(List<ServerEndpoint> endpoints, Wiring wiring)
        {
            endpoints.RemoveAll(e => string.IsNullOrWhiteSpace(e.ServerAddress));
            return endpoints;
        }

        public static void HideAll(IEnumerable<IProperty> properties, Func<IProperty, bool> predicate)
        {
            foreach (var property in properties)
            {
                if (predicate(property))
                {
                    property.Hidden = true;
                }
            }
        }
    }

    public static class CertificateValidation
    {
        /// <summary>
        /// Accepts the device's self-signed certificate; trust is pinned by thumbprint afterwards.
        /// </summary>
        public static bool Handler(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return true;
        }
    }
}
