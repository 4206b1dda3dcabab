/*
 * Turns an application profile's name/value properties into a list of server endpoints, a wiring
 * mode and a sign-in flag. ParseApplicationProfile fills a five-slot endpoint array from the
 * properties and assigns each slot its type. It gives fixed queue settings to slots 1 to 4. It
 * then passes the list and wiring to Helper.Cleanup and checks the result against the wiring mode.
 * A mode whose required endpoints are missing falls back to Wiring.None, and one-sided modes drop
 * the other side's endpoints.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using QuaveVio.DeviceManagement.Plugins;
using QuaveVio.DeviceManagement.Contracts;
using QuaveVio.DeviceManagement.Plugins.NEUF;

namespace QuaveVio.DeviceManagement.Plugins.Samsung.SmartUX
{
    /// <summary>
    /// ParseApplicationProfile writes these properties; a null profile or null property list leaves
    /// them as they were.
    /// </summary>
    internal class SamsungSmartUXApplicationContext
    {
        /// <summary>
        /// Holds the list returned by Helper.Cleanup after any wiring-based removal; it stays null
        /// until a parse reaches that step.
        /// </summary>
        internal List<ServerEndpoint> ServerEndpoints { get; set; }
        /// <summary>
        /// Keeps its previous value when AppWiring is absent or does not parse.
        /// </summary>
        internal Wiring Wiring { get; set; }
        /// <summary>
        /// Set true for ASEQ and EQOutAS and false for EQOut; it is left unchanged for EQ and for
        /// any mode that falls back to None.
        /// </summary>
        internal bool Authentication { get; set; }

        public void ParseApplicationProfile(IApplicationProfile applicationProfile)
        {
            if (applicationProfile != null)
            {
                IEnumerable<IProperty> properties = applicationProfile.Properties;
                // Slot 0 is the authentication server and slots 1 to 4 match the EQServer,
                // EQServer2, EQServer3 and EQServer4 prefixes. All five exist even when the
                // profile names none of them.
                ServerEndpoint[] endpoints =
                {
                    new ServerEndpoint(),
                    new ServerEndpoint(),
                    new ServerEndpoint(),
                    new ServerEndpoint(),
                    new ServerEndpoint()
                };

                if (properties != null)
                {
                    // Each case only assigns, so a repeated property name overwrites the earlier
                    // value.
                    foreach (var property in properties)
                    {
                        switch (property.Name)
                        {
                            case "AppWiring":
                                Wiring wiring;
                                // Enum.TryParse without the ignoreCase flag is case-sensitive, and
                                // it also accepts numeric strings.
                                if (Enum.TryParse(property.Value, out wiring))
                                {
                                    Wiring = wiring;
                                }
                                break;
                            case "ASServerAddress":
                                endpoints[0].ServerAddress = property.Value;
                                break;
                            case "ASServerPort":
                                // A missing or empty value gives port 0. Non-numeric text makes
                                // Convert.ToInt32 throw FormatException, which ends the parse
                                // before ServerEndpoints is assigned.
                                endpoints[0].Port = !string.IsNullOrEmpty(property.Value) ? Convert.ToInt32(property.Value) : 0;
                                break;
                            case "ASServerSSL":
                                // This is a substring match after lowercasing, so "True", "TRUE"
                                // and any value containing "true" turn SSL on.
                                endpoints[0].UseSSL = !string.IsNullOrEmpty(property.Value) && property.Value.ToLower().Contains("true");
                                break;
                            case "EQServerAddress":
                                endpoints[1].ServerAddress = property.Value;
                                break;
                            case "EQServerPort":
                                endpoints[1].Port = !string.IsNullOrEmpty(property.Value) ? Convert.ToInt32(property.Value) : 0;
                                break;
                            case "EQServerSSL":
                                endpoints[1].UseSSL = !string.IsNullOrEmpty(property.Value) && property.Value.ToLower().Contains("true");
                                break;
                            case "EQServer2Address":
                                endpoints[2].ServerAddress = property.Value;
                                break;
                            case "EQServer2Port":
                                endpoints[2].Port = !string.IsNullOrEmpty(property.Value) ? Convert.ToInt32(property.Value) : 0;
                                break;
                            case "EQServer2SSL":
                                endpoints[2].UseSSL = !string.IsNullOrEmpty(property.Value) && property.Value.ToLower().Contains("true");
                                break;
                            case "EQServer3Address":
                                endpoints[3].ServerAddress = property.Value;
                                break;
                            case "EQServer3Port":
                                endpoints[3].Port = !string.IsNullOrEmpty(property.Value) ? Convert.ToInt32(property.Value) : 0;
                                break;
                            case "EQServer3SSL":
                                endpoints[3].UseSSL = !string.IsNullOrEmpty(property.Value) && property.Value.ToLower().Contains("true");
                                break;
                            case "EQServer4Address":
                                endpoints[4].ServerAddress = property.Value;
                                break;
                            case "EQServer4Port":
                                endpoints[4].Port = !string.IsNullOrEmpty(property.Value) ? Convert.ToInt32(property.Value) : 0;
                                break;
                            case "EQServer4SSL":
                                endpoints[4].UseSSL = !string.IsNullOrEmpty(property.Value) && property.Value.ToLower().Contains("true");
                                break;
                            default:
                                break;
                        }
                    }

                    // Types are set after the loop, so every slot gets one whether or not the
                    // profile mentioned it.
                    endpoints[0].Type = ServerEndpointType.Secure;

                    // This overwrites any parsed queue port and SSL value. For example,
                    // EQServer2Port "8080" with EQServer2SSL "false" still ends as port 2939 with
                    // SSL on.
                    for (int i = 1; i < 5; i++)
                    {
                        endpoints[i].Type = ServerEndpointType.Unsecure;
                        endpoints[i].Port = 2939;
                        endpoints[i].UseSSL = true;
                    }

                    // The hasAS and hasEQ checks below look at the list Cleanup returns, not at the
                    // raw array.
                    ServerEndpoints = Helper.Cleanup(endpoints.ToList(), Wiring);
                    var hasAS = ServerEndpoints.Any(e => e.Type == ServerEndpointType.Secure);
                    var hasEQ = ServerEndpoints.Any(e => e.Type == ServerEndpointType.Unsecure);

                    // Wiring values without a case here leave the endpoints and Authentication
                    // untouched.
                    switch (Wiring)
                    {
                        case Wiring.EQ:
                            break;
                        case Wiring.ASEQ:
                            // Both kinds are needed; with no secure endpoint left, the mode
                            // becomes None and Authentication keeps its prior value.
                            if (!hasAS || !hasEQ)
                            {
                                Wiring = Wiring.None;
                                break;
                            }
                            else
                            {
                                Authentication = true;
                            }

                            break;
                        case Wiring.EQOut:
                            if (!hasAS)
                            {
                                Wiring = Wiring.None;
                            }
                            else
                            {
                                Authentication = false;
                            }

                            // The removal also runs when the mode has just fallen back to None, so
                            // only secure endpoints remain either way.
                            ServerEndpoints.RemoveAll(e => e.Type == ServerEndpointType.Unsecure);
                            break;
                        case Wiring.EQOutAS:
                            if (!hasEQ)
                            {
                                Wiring = Wiring.None;
                            }
                            else
                            {
                                Authentication = true;
                            }

                            // As in EQOut, the removal runs regardless of the fallback, leaving
                            // only unsecure endpoints.
                            ServerEndpoints.RemoveAll(e => e.Type == ServerEndpointType.Secure);
                            break;
                    }
                }
            }
        }
    }
}
