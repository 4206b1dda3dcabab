/*
 * One server the device is sent in its configuration: the authentication server (Secure) or an
 * event queue server (Unsecure).
 */
namespace QuaveVio.DeviceManagement.Plugins.NEUF
{
    public enum ServerEndpointType
    {
        Secure,
        Unsecure
    }

    public class ServerEndpoint
    {
        public string ServerAddress { get; set; }

        public int Port { get; set; }

        public bool UseSSL { get; set; }

        public ServerEndpointType Type { get; set; }
    }
}
