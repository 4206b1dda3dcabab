/*
 * Stand-in for a Samsung Smart UX device (a device can't be had here): a plain server on one
 * loopback address that does what the plug-in asks of a device.
 * - App management on http (80) and https (443, a self-signed certificate made at start), Basic
 *   auth: GET /solution/application lists the installed apps, GET .../{VendorRegId}_{AppRegId}
 *   gives one app's version and status (404 when absent), DELETE removes it, and
 *   POST /solution/apkupdate.cgi installs the APK sent in the multipart field "file".
 * - WebDAV on http 8088 under /webdav/download/ (PROPFIND, PUT, GET, DELETE), kept in a folder.
 *   A server.config.txt put there is processed after ProcessingDelay: its JSON is applied and the
 *   file removed; one that can't be applied leaves failed.txt with the reason.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace SmartUXDevice
{
    public class DeviceServer : IDisposable
    {
        private const string AppPath = "/solution/application";
        private const string WebDavPath = "/webdav/download/";
        private static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");

        private readonly IPAddress address;
        private readonly string authorization;
        private readonly List<TcpListener> listeners = new List<TcpListener>();

        public DeviceServer(string address, string username, string password)
        {
            this.address = IPAddress.Parse(address);
            authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password));
            Certificate = CreateCertificate(address);
            WebDavFolder = Path.Combine(Path.GetTempPath(), "smartux-device-" + address + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(WebDavFolder);
            ProcessingDelay = TimeSpan.FromSeconds(2);
            Log = message => { };
        }

        public X509Certificate2 Certificate { get; private set; }

        public string WebDavFolder { get; private set; }

        public TimeSpan ProcessingDelay { get; set; }

        public Action<string> Log { get; set; }

        /// <summary>The installed apps: "{VendorRegId}_{AppRegId}" to version.</summary>
        public Dictionary<string, string> Apps { get; } = new Dictionary<string, string>();

        /// <summary>The last configuration the device applied.</summary>
        public JObject Configuration { get; private set; }

        public void Start()
        {
            Listen(80, false, HandleAppManagement);
            Listen(443, true, HandleAppManagement);
            Listen(8088, false, HandleWebDav);
        }

        public void Dispose()
        {
            listeners.ForEach(l => l.Stop());
        }

        private void Listen(int port, bool secure, Func<Request, Response> handler)
        {
            var listener = new TcpListener(address, port);
            listener.Start();
            listeners.Add(listener);
            Task.Run(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try
                    {
                        client = listener.AcceptTcpClient();
                    }
                    catch (Exception)
                    {
                        return;
                    }

                    Task.Run(() => Serve(client, secure, handler));
                }
            });
        }

        private void Serve(TcpClient client, bool secure, Func<Request, Response> handler)
        {
            using (client)
            {
                try
                {
                    Stream stream = client.GetStream();
                    if (secure)
                    {
                        var ssl = new SslStream(stream);
                        ssl.AuthenticateAsServer(Certificate, false, SslProtocols.Tls12, false);
                        stream = ssl;
                    }

                    var request = Request.Read(stream);
                    // The stub compares the whole Authorization header as an exact string, so a
                    // client that writes the scheme as "basic" or adds extra spaces gets 401,
                    // whereas HTTP treats the Basic scheme name as case-insensitive.
                    var response = request.Authorization != authorization
                        ? new Response(401, "text/plain", "Unauthorized")
                        : handler(request);
                    Log(string.Format("{0} {1} {2} -> {3}", address, request.Method, request.Path, response.Status));
                    response.Write(stream);
                }
                catch (Exception ex)
                {
                    Log(string.Format("{0} connection failed: {1}", address, ex.Message));
                }
            }
        }

        private Response HandleAppManagement(Request request)
        {
            if (request.Method == "POST" && request.Path == "/solution/apkupdate.cgi")
            {
                string result;
                try
                {
                    var app = ReadApp(request.FormFile("file"));
                    var appId = app.Element("VendorRegId").Value + "_" + app.Element("AppRegId").Value;
                    lock (Apps)
                    {
                        Apps[appId] = app.Element("Version").Value;
                    }

                    result = new JObject { ["result"] = "success" }.ToString();
                }
                catch (Exception ex)
                {
                    result = new JObject { ["result"] = "fail", ["reason"] = ex.Message }.ToString();
                }

                return new Response(200, "application/json", result);
            }

            if (request.Path == AppPath && request.Method == "GET")
            {
                lock (Apps)
                {
                    return new Response(200, "text/xml", new XElement("applications", Apps.Select(a => AppElement(a.Key, a.Value))).ToString());
                }
            }

            if (!request.Path.StartsWith(AppPath + "/"))
            {
                return new Response(404, "text/plain", "Not found");
            }

            var id = request.Path.Substring(AppPath.Length + 1);
            lock (Apps)
            {
                string version;
                if (!Apps.TryGetValue(id, out version))
                {
                    return new Response(404, "text/plain", "Not found");
                }

                switch (request.Method)
                {
                    case "GET":
                        return new Response(200, "text/xml", AppElement(id, version).ToString());
                    case "DELETE":
                        Apps.Remove(id);
                        return new Response(200, "text/plain", "Removed");
                    default:
                        return new Response(405, "text/plain", "Method not allowed");
                }
            }
        }

        private static XElement AppElement(string id, string version)
        {
            return new XElement("application", new XElement("id", id), new XElement("version", version), new XElement("status", "Enabled"));
        }

        /// <summary>The app.xml of a client APK (assets/smartux/app.xml) or of a service APK (app.xml in assets/install/SPX.par).</summary>
        private static XElement ReadApp(byte[] apk)
        {
            using (var archive = new ZipArchive(new MemoryStream(apk), ZipArchiveMode.Read))
            {
                var entry = archive.GetEntry("assets/smartux/app.xml");
                if (entry != null)
                {
                    using (var stream = entry.Open())
                    {
                        return XElement.Load(stream);
                    }
                }

                using (var par = new ZipArchive(archive.GetEntry("assets/install/SPX.par").Open(), ZipArchiveMode.Read))
                using (var stream = par.GetEntry("app.xml").Open())
                {
                    return XElement.Load(stream);
                }
            }
        }

        private Response HandleWebDav(Request request)
        {
            if (!request.Path.StartsWith(WebDavPath))
            {
                return new Response(404, "text/plain", "Not found");
            }

            var name = Path.GetFileName(request.Path);
            var file = Path.Combine(WebDavFolder, name);
            lock (this)
            {
                var exists = name.Length > 0 ? File.Exists(file) : Directory.Exists(WebDavFolder);
                switch (request.Method)
                {
                    case "PUT":
                        File.WriteAllBytes(file, request.Body);
                        if (name == "server.config.txt")
                        {
                            Task.Delay(ProcessingDelay).ContinueWith(t => ProcessConfiguration());
                        }

                        return new Response(201, "text/plain", "Created");
                    case "PROPFIND":
                        // The PROPFIND reply holds only one href for the requested path, with no
                        // propstat or properties, and the Depth header is ignored, whereas a
                        // WebDAV server returns the requested properties and, for a collection at
                        // Depth 1, an entry for each member.
                        return exists
                            ? new Response(207, "text/xml", new XElement(XName.Get("multistatus", "DAV:"), new XElement(XName.Get("response", "DAV:"), new XElement(XName.Get("href", "DAV:"), request.Path))).ToString())
                            : new Response(404, "text/plain", "Not found");
                    case "GET":
                        return exists && name.Length > 0 ? new Response(200, "text/plain", File.ReadAllBytes(file)) : new Response(404, "text/plain", "Not found");
                    case "DELETE":
                        if (!exists || name.Length == 0)
                        {
                            return new Response(404, "text/plain", "Not found");
                        }

                        File.Delete(file);
                        return new Response(204, "text/plain", string.Empty);
                    default:
                        return new Response(405, "text/plain", "Method not allowed");
                }
            }
        }

        /// <summary>Applies the JSON in server.config.txt (wiring, commtimeout, eqserver) and removes the file.</summary>
        private void ProcessConfiguration()
        {
            lock (this)
            {
                var file = Path.Combine(WebDavFolder, "server.config.txt");
                if (!File.Exists(file))
                {
                    return;
                }

                string failure = null;
                try
                {
                    var configuration = JObject.Parse(File.ReadAllText(file));
                    var wiring = ((string)configuration["wiring"] ?? string.Empty).Split('|')[0];
                    if (wiring.Length == 0 || wiring == "None")
                    {
                        failure = "wiring " + (wiring.Length == 0 ? "missing" : wiring);
                    }
                    else if (configuration["commtimeout"] == null || !(configuration["eqserver"] is JArray))
                    {
                        failure = "commtimeout or eqserver missing";
                    }
                    else
                    {
                        Configuration = configuration;
                    }
                }
                catch (Exception ex)
                {
                    failure = "not a configuration: " + ex.Message;
                }

                File.Delete(file);
                if (failure != null)
                {
                    File.WriteAllText(Path.Combine(WebDavFolder, "failed.txt"), failure);
                }

                Log(string.Format("{0} configuration {1}", address, failure ?? "applied"));
            }
        }

        private static X509Certificate2 CreateCertificate(string commonName)
        {
            var rsa = new RSACryptoServiceProvider(2048);
            var builder = new Mono.Security.X509.X509CertificateBuilder(3)
            {
                SerialNumber = Guid.NewGuid().ToByteArray(),
                IssuerName = "CN=" + commonName,
                SubjectName = "CN=" + commonName,
                NotBefore = DateTime.UtcNow.AddDays(-1),
                NotAfter = DateTime.UtcNow.AddYears(1),
                SubjectPublicKey = rsa,
                Hash = "SHA256"
            };
            var pkcs12 = new Mono.Security.X509.PKCS12 { Password = "device" };
            pkcs12.AddCertificate(new Mono.Security.X509.X509Certificate(builder.Sign(rsa)));
            pkcs12.AddPkcs8ShroudedKeyBag(rsa);
            return new X509Certificate2(pkcs12.GetBytes(), "device");
        }

        private class Request
        {
            public string Method;
            public string Path;
            public string Authorization;
            public string ContentType;
            public byte[] Body;

            public static Request Read(Stream stream)
            {
                var lines = new List<string>();
                for (var line = ReadLine(stream); line.Length > 0; line = ReadLine(stream))
                {
                    lines.Add(line);
                }

                var parts = lines[0].Split(' ');
                // A header name sent twice makes ToDictionary throw, so that connection is dropped
                // without a response, whereas HTTP allows a field to repeat.
                var headers = lines.Skip(1).Select(l => l.Split(new[] { ':' }, 2)).ToDictionary(h => h[0].Trim().ToLowerInvariant(), h => h[1].Trim());
                Func<string, string> header = name => headers.ContainsKey(name) ? headers[name] : null;
                if ((header("expect") ?? string.Empty).ToLowerInvariant() == "100-continue")
                {
                    var @continue = Latin1.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                    stream.Write(@continue, 0, @continue.Length);
                }

                var body = new MemoryStream();
                if ((header("transfer-encoding") ?? string.Empty).ToLowerInvariant() == "chunked")
                {
                    // The zero-size last chunk ends this loop without reading the trailer section
                    // and final CRLF that chunked encoding puts after it; they stay unread because
                    // the connection is closed after this one request.
                    for (var size = Convert.ToInt32(ReadLine(stream).Split(';')[0], 16); size > 0; size = Convert.ToInt32(ReadLine(stream).Split(';')[0], 16))
                    {
                        Copy(stream, body, size);
                        ReadLine(stream);
                    }
                }
                else
                {
                    Copy(stream, body, int.Parse(header("content-length") ?? "0"));
                }

                return new Request
                {
                    Method = parts[0],
                    Path = Uri.UnescapeDataString(parts[1].Split('?')[0]),
                    Authorization = header("authorization"),
                    ContentType = header("content-type") ?? string.Empty,
                    Body = body.ToArray()
                };
            }

            /// <summary>The content of one field of a multipart/form-data body.</summary>
            public byte[] FormFile(string field)
            {
                var boundary = "--" + ContentType.Split(';').Select(p => p.Trim()).First(p => p.StartsWith("boundary=")).Substring(9).Trim('"');
                foreach (var part in Latin1.GetString(Body).Split(new[] { boundary }, StringSplitOptions.None))
                {
                    var split = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                    if (split < 0)
                    {
                        continue;
                    }

                    var disposition = part.Substring(0, split).Split(new[] { "\r\n" }, StringSplitOptions.None)
                        .FirstOrDefault(h => h.StartsWith("Content-Disposition:", StringComparison.OrdinalIgnoreCase)) ?? string.Empty;
                    if (disposition.Split(';').Any(p => p.Trim() == "name=" + field || p.Trim() == "name=\"" + field + "\""))
                    {
                        var content = part.Substring(split + 4);
                        return Latin1.GetBytes(content.EndsWith("\r\n") ? content.Substring(0, content.Length - 2) : content);
                    }
                }

                throw new InvalidDataException("no form field " + field);
            }

            private static string ReadLine(Stream stream)
            {
                var line = new StringBuilder();
                for (var b = stream.ReadByte(); b != '\n'; b = stream.ReadByte())
                {
                    if (b < 0)
                    {
                        throw new EndOfStreamException();
                    }

                    line.Append((char)b);
                }

                return line.ToString().TrimEnd('\r');
            }

            private static void Copy(Stream from, Stream to, int count)
            {
                var buffer = new byte[8192];
                while (count > 0)
                {
                    var read = from.Read(buffer, 0, Math.Min(buffer.Length, count));
                    if (read <= 0)
                    {
                        throw new EndOfStreamException();
                    }

                    to.Write(buffer, 0, read);
                    count -= read;
                }
            }
        }

        private class Response
        {
            public readonly int Status;
            private readonly string contentType;
            private readonly byte[] body;

            public Response(int status, string contentType, string body) : this(status, contentType, Encoding.UTF8.GetBytes(body)) { }

            public Response(int status, string contentType, byte[] body)
            {
                Status = status;
                this.contentType = contentType;
                this.body = body;
            }

            public void Write(Stream stream)
            {
                var head = new StringBuilder()
                    .AppendFormat("HTTP/1.1 {0} {1}\r\n", Status, Status == 207 ? "Multi-Status" : ((HttpStatusCode)Status).ToString())
                    .AppendFormat("Content-Type: {0}\r\nContent-Length: {1}\r\nConnection: close\r\n", contentType, body.Length)
                    .Append(Status == 401 ? "WWW-Authenticate: Basic realm=\"device\"\r\n" : string.Empty)
                    .Append("\r\n");
                var bytes = Latin1.GetBytes(head.ToString());
                stream.Write(bytes, 0, bytes.Length);
                stream.Write(body, 0, body.Length);
                stream.Flush();
            }
        }
    }
}
