/*
 * One HTTP connection to one unit. Link sets the base address, the timeout and the client's name;
 * each call joins the base address and a path, sends the request and returns the reply body, and
 * leaves Status, Answered and Succeeded describing the reply. Exceptions go to onException and a
 * call never throws to its caller.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace SOLNOTEC.Support
{
    public class SOLNOTECHttp : IDisposable
    {
        /// <summary>
        /// The header that carries the name of the client on every request.
        /// </summary>
        public const string cUserHeader = "X-User";

        public Action<string> onConsole;
        public Action<string, Exception> onException;

        readonly bool useProxy;
        readonly bool acceptAnyCertificate;
        HttpClient client;
        string baseUrl = string.Empty;

        /// <summary>
        /// A unit sits on the local network, so it needs no proxy, and its HTTPS answers with a
        /// self-signed certificate, which acceptAnyCertificate lets through.
        /// </summary>
        public SOLNOTECHttp(bool useProxy, bool acceptAnyCertificate)
        {
            this.useProxy = useProxy;
            this.acceptAnyCertificate = acceptAnyCertificate;
        }

        public int Status { get; private set; }
        public bool Answered { get; private set; }
        public bool Succeeded
        {
            get { return Status >= 200 && Status < 300; }
        }

        public void Link(string baseUrl, int timeoutSeconds, string user)
        {
            onConsole?.Invoke("SOLNOTECHttp Link " + baseUrl);
            client?.Dispose();
            var handler = new HttpClientHandler { UseProxy = useProxy };
            if (acceptAnyCertificate)
                handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
            client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(timeoutSeconds) };
            this.baseUrl = baseUrl.TrimEnd('/');
            if (!string.IsNullOrEmpty(user)) AddDefaultHeader(cUserHeader, user);
        }

        public void AddDefaultHeader(string name, string value)
        {
            client.DefaultRequestHeaders.Remove(name);
            client.DefaultRequestHeaders.TryAddWithoutValidation(name, value);
        }

        public void AddBearerAuthentication(string token)
        {
            client.DefaultRequestHeaders.Authorization = string.IsNullOrEmpty(token) ? null : new AuthenticationHeaderValue("Bearer", token);
        }

        /// <summary>
        /// Tries up to attempts times until a reply comes.
        /// </summary>
        public string getString(string path, int attempts)
        {
            string reply = string.Empty;
            for (int i = 0; i < Math.Max(1, attempts); i++)
            {
                reply = send(HttpMethod.Get, path, null, null, null);
                if (Answered) break;
            }
            return reply;
        }

        public string postString(string path, string body, string contentType, string user)
        {
            return send(HttpMethod.Post, path, body, contentType, user);
        }

        public string putString(string path, string body, string contentType, string user)
        {
            return send(HttpMethod.Put, path, body, contentType, user);
        }

        /// <summary>
        /// A body without a content type is sent as JSON.
        /// </summary>
        string send(HttpMethod method, string path, string body, string contentType, string user)
        {
            Status = 0;
            Answered = false;
            string url = baseUrl + path;
            onConsole?.Invoke("SOLNOTECHttp " + method + " " + url);
            try
            {
                using (var request = new HttpRequestMessage(method, url))
                {
                    if (body != null) request.Content = new StringContent(body, Encoding.UTF8, contentType ?? "application/json");
                    // A name given to the call takes the place of the one given to Link.
                    if (!string.IsNullOrEmpty(user)) request.Headers.TryAddWithoutValidation(cUserHeader, user);
                    using (HttpResponseMessage response = client.SendAsync(request).GetAwaiter().GetResult())
                    {
                        Status = (int)response.StatusCode;
                        Answered = true;
                        string reply = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        onConsole?.Invoke("SOLNOTECHttp " + method + " " + url + " " + Status + " " + reply);
                        return reply;
                    }
                }
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECHttp " + method + " " + url, e);
                return string.Empty;
            }
        }

        public void Dispose()
        {
            client?.Dispose();
            client = null;
        }
    }
}
