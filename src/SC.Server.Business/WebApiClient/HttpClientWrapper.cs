/*
 * Synchronous JSON client for one web API. The constructor fixes the base URL, media type, bearer
 * token and proxy on a single HttpClient, and each PostData call sends one request through it. The
 * wrapper owns that client, so it must be disposed when finished.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using SC.Server.Business.Licensing;

namespace SC.Server.Business.WebApiClient
{
    /// <summary>
    /// Posts a JSON request to a web API and reads the JSON answer, whatever its HTTP status, into TResponse;
    /// the status goes into the response's HttpStatus property.
    /// </summary>
    public class HttpClientWrapper<TRequest, TResponse> : IDisposable where TResponse : KeystoneModel, new()
    {
        private readonly string baseUrl;
        private readonly string mediaType;
        private readonly HttpClient client;

        public HttpClientWrapper(string baseUrl, string mediaType, string token, IWebProxy proxy)
        {
            if (string.IsNullOrEmpty(baseUrl))
            {
                throw new ArgumentNullException("baseUrl");
            }

            this.baseUrl = baseUrl.TrimEnd('/');
            this.mediaType = mediaType;
            // With no proxy given, UseProxy is false, so requests go direct rather than through
            // the system proxy.
            client = new HttpClient(new HttpClientHandler { Proxy = proxy, UseProxy = proxy != null });
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(mediaType));
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        public TResponse PostData(TRequest request, string relativePath)
        {
            var message = new HttpRequestMessage(HttpMethod.Post, baseUrl + relativePath)
            {
                Content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, mediaType)
            };

            using (HttpResponseMessage response = client.Send(message))
            using (var reader = new StreamReader(response.Content.ReadAsStream()))
            {
                // An empty body deserializes to null and becomes a blank TResponse, so the caller
                // still gets the status; a body that is not JSON throws.
                TResponse result = JsonConvert.DeserializeObject<TResponse>(reader.ReadToEnd()) ?? new TResponse();
                result.HttpStatus = response.StatusCode;
                return result;
            }
        }

        public void Dispose()
        {
            client.Dispose();
        }
    }
}
