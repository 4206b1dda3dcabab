/*
 * Stand-in for the WebDAV client library (not served by the NuGet registry here): the members the
 * plug-in calls, doing real PROPFIND, PUT, GET and DELETE requests over HttpClient.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace WebDav
{
    public class WebDavClientParams
    {
        public Uri BaseAddress { get; set; }

        public ICredentials Credentials { get; set; }
    }

    public class WebDavResponse
    {
        public WebDavResponse(int statusCode)
        {
            StatusCode = statusCode;
        }

        public int StatusCode { get; private set; }
    }

    /// <summary>
    /// Unlike the library's PropfindResponse, which also parses the multistatus body into
    /// resources, this stub carries only the status code.
    /// </summary>
    public class PropfindResponse : WebDavResponse
    {
        public PropfindResponse(int statusCode) : base(statusCode) { }
    }

    public class WebDavStreamResponse : WebDavResponse
    {
        public WebDavStreamResponse(int statusCode, Stream stream) : base(statusCode)
        {
            Stream = stream;
        }

        public Stream Stream { get; private set; }
    }

    /// <summary>
    /// Unlike the library's WebDavClient, this stub is not IDisposable, so its HttpClient is never
    /// released.
    /// </summary>
    public class WebDavClient
    {
        private readonly HttpClient httpClient;

        public WebDavClient(WebDavClientParams clientParams)
        {
            // WebRequestHandler sends through HttpWebRequest, as HttpClientHandler does on .NET
            // Framework, so a failed request ends in a WebException (ConnectFailure when no device
            // answers); Mono's own HttpClientHandler gives a SocketException instead.
            httpClient = new HttpClient(new WebRequestHandler { Credentials = clientParams.Credentials, PreAuthenticate = true })
            {
                BaseAddress = clientParams.BaseAddress
            };
        }

        public async Task<PropfindResponse> Propfind(string requestUri)
        {
            var request = new HttpRequestMessage(new HttpMethod("PROPFIND"), requestUri)
            {
                Content = new StringContent("<?xml version=\"1.0\" encoding=\"utf-8\"?><D:propfind xmlns:D=\"DAV:\"><D:allprop/></D:propfind>", Encoding.UTF8, "text/xml")
            };
            request.Headers.Add("Depth", "0");
            using (var response = await httpClient.SendAsync(request).ConfigureAwait(false))
            {
                return new PropfindResponse((int)response.StatusCode);
            }
        }

        public async Task<WebDavResponse> PutFile(string requestUri, Stream stream, string contentType)
        {
            var content = new StreamContent(stream);
            content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
            using (var response = await httpClient.PutAsync(requestUri, content).ConfigureAwait(false))
            {
                return new WebDavResponse((int)response.StatusCode);
            }
        }

        public async Task<WebDavStreamResponse> GetRawFile(string requestUri)
        {
            var response = await httpClient.GetAsync(requestUri).ConfigureAwait(false);
            return new WebDavStreamResponse((int)response.StatusCode, await response.Content.ReadAsStreamAsync().ConfigureAwait(false));
        }

        public async Task<WebDavResponse> Delete(string requestUri)
        {
            using (var response = await httpClient.DeleteAsync(requestUri).ConfigureAwait(false))
            {
                return new WebDavResponse((int)response.StatusCode);
            }
        }
    }
}
