using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

internal static partial class SupportDesktop
{
    internal sealed class FramePacket
    {
        internal byte[] Bytes;
        internal long Revision;
    }

    // Speaks the session protocol of the control server: JSON bodies, a bearer token once one is known,
    // and a refusal's {"error": "..."} text raised as the exception's message.
    internal sealed class SessionClient : IDisposable
    {
        private readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        private readonly string endpoint;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private string token;

        internal SessionClient(string endpoint, bool lab, string token)
        {
            Uri address;
            if (!Uri.TryCreate(endpoint, UriKind.Absolute, out address) || (address.Scheme != Uri.UriSchemeHttps && !(lab && address.Scheme == Uri.UriSchemeHttp)))
                throw new InvalidOperationException("The support server must use HTTPS.");
            this.endpoint = endpoint.TrimEnd('/');
            this.token = token;
        }

        internal void SetToken(string value) { token = value; }

        internal async Task<byte[]> Send(string path, object body, CancellationToken cancel)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, endpoint + path))
            {
                if (!string.IsNullOrEmpty(token)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                if (body != null) request.Content = new StringContent(json.Serialize(body), Encoding.UTF8, "application/json");
                using (HttpResponseMessage response = await http.SendAsync(request, cancel))
                {
                    byte[] bytes = await response.Content.ReadAsByteArrayAsync();
                    if (response.IsSuccessStatusCode) return bytes;
                    string error = "";
                    try { error = Field(json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(bytes)), "error"); } catch (ArgumentException) { } catch (InvalidOperationException) { }
                    throw new HttpRequestException(error.Length > 0 ? error : "The support server answered HTTP " + (int)response.StatusCode + ".");
                }
            }
        }

        internal async Task<Dictionary<string, object>> Document(string path, object body, CancellationToken cancel)
        {
            byte[] bytes = await Send(path, body, cancel);
            return bytes.Length == 0 ? new Dictionary<string, object>() : json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(bytes)) ?? new Dictionary<string, object>();
        }

        internal async Task<FramePacket> FetchFrame(string path, CancellationToken cancel)
        {
            byte[] bytes = await Send(path, null, cancel);
            if (bytes.Length == 0) return new FramePacket { Bytes = bytes };
            SupportFrame frame = json.Deserialize<SupportFrame>(Encoding.UTF8.GetString(bytes));
            return new FramePacket { Bytes = string.IsNullOrEmpty(frame.jpeg) ? new byte[0] : Convert.FromBase64String(frame.jpeg), Revision = frame.revision };
        }

        public void Dispose() { http.Dispose(); }
    }
}
