/*
 * Builds and sends HTTP requests, either against a base host from configuration or, through
 * NewRequestInternal, to an absolute URL. The send variants differ in timeout and in blocking.
 * Send takes a timeout in milliseconds. SendSync blocks the calling thread until the response
 * arrives, then hands back the body-read task. The controller overload uses 30 seconds and copies
 * a non-success status onto the controller's response. The nested types are JSON envelopes: a
 * Header with a primitive, an expiration and a transaction id, plus a body.
 */
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Dynamic;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using static System.Net.WebRequestMethods;
using Microsoft.AspNetCore.Http.Extensions;
using System.Text;
using Microsoft.AspNetCore.Http;

namespace Endpoints.Classes
{
    public static class NetworkCall
    {

        /// <summary>
        /// Re-read on each access and joined to the url by plain concatenation, so the path must
        /// supply any separating slash.
        /// </summary>
        private static string? Host => Startup.Configuration["HIS:Host"];
        public static HttpRequestMessage NewRequest(HttpMethod method, string url)
        {
            var encoded = UriHelper.Encode(new Uri(Host + url));

            return new HttpRequestMessage(method, encoded );
        }
        public static HttpRequestMessage NewRequest(string url)
        {
            return NewRequest(HttpMethod.Get, url);
        }
        public static HttpRequestMessage NewRequest(HttpMethod method, string url, string content)
        {
            var request = NewRequest(method, url);
            request.Content = new StringContent(content, Encoding.UTF8, "application/json");
            return request;
        }

        public static HttpRequestMessage NewRequestInternal(HttpMethod method, string url, string content)
        {
            // The url is used unchanged, with no host prefix; a null url becomes "", which the Uri
            // constructor rejects with UriFormatException.
            var encoded = UriHelper.Encode(new Uri(url??""));
            var request = new HttpRequestMessage(method, encoded);
            request.Content = new StringContent(content, Encoding.UTF8, "application/json");
            return request;
        }

        public async static Task<string> Send(HttpRequestMessage requestMessage, int timeout)
        {
            using HttpClient client = new HttpClient();
            // The timeout is in milliseconds, so 5000 means 5 seconds; HttpClient rejects a zero
            // or negative span, so callers of this overload must pass a positive value.
            client.Timeout = TimeSpan.FromMilliseconds(timeout);
            using var response = await client.SendAsync(requestMessage);
            return await response.Content.ReadAsStringAsync();
        }

        public static Task<string> SendSync(HttpRequestMessage requestMessage,  int timeout)
        {
            using HttpClient client = new HttpClient();
            // A zero or negative timeout leaves HttpClient's default of 100 seconds in place.
            if (timeout > 0)
            {
                client.Timeout = new TimeSpan(0, 0, 0, 0, timeout);
            }

            Task<HttpResponseMessage> ret = Task.Run(() => client.SendAsync(requestMessage));

            // Wait blocks the calling thread until the response headers arrive, and any failure
            // during the send surfaces as an AggregateException.
            ret.Wait(); // Block while the task completes.
            // The status code is not checked; the caller awaits this task to get the body text.
            return ret.Result.Content.ReadAsStringAsync();
        }

        public async static Task<string> Send(HttpRequestMessage requestMessage, ControllerBase controller)
        {
            using HttpClient client = new HttpClient();
            // The 30-second limit applies to this overload only; a non-success status is then
            // copied onto HttpContext.Response.
            client.Timeout = new TimeSpan(0, 0, 30);
            using var response = await client.SendAsync(requestMessage);
            if (!response.IsSuccessStatusCode){
                controller.StatusCode(Convert.ToInt32(response.StatusCode));
                controller.HttpContext.Response.StatusCode = Convert.ToInt32(response.StatusCode);
            }
            return await response.Content.ReadAsStringAsync();
        }

        public static Task<string> SendNetworkCall(this ControllerBase controller, HttpRequestMessage requestMessage)
        {
            // Unlike the other helper class's extension, this adds no Claims header before
            // sending.
            return NetworkCall.Send(requestMessage, controller);
        }

        public class KeyRequest : IRequest
        {
            public string value { get; set; }
            public string key { get; set; }

            public KeyRequest()
            {
            }

            public KeyRequest(string value)
            {
                this.value = value;
            }

            public KeyRequest(string key, string value)
            {
                this.key = key;
                this.value = value;
            }

            public string ToJson()
            {
                return JsonConvert.SerializeObject(this);
            }
        }

        public class Request : IRequest
        {
            public Header header { get; set; }
            public JObject? body { get; set; }

            public Request()
            {
            }

            public Request(string primitive, Body data)
            {
                header = new Header(primitive);
                body = JsonConvert.DeserializeObject<JObject>(data.body);
            }

            /// <summary>
            /// The caller's Header is kept, so its transaction id can be reused; a null body string
            /// becomes an empty JObject, so the serialized body is {} rather than null.
            /// </summary>
            public Request(Header header, Body data)
            {
                this.header = header;
                if(data.body != null)
                {
                    body = JsonConvert.DeserializeObject<JObject>(data.body);
                } else
                {
                    body = new JObject();
                }
            }

            public string ToJson()
            {
                return JsonConvert.SerializeObject(this);
            }
        }

        public class RequestUndo : IRequest
        {
            public Header header { get; set; }
            /// <summary>
            /// This is a public field rather than a property, but Newtonsoft serializes public
            /// fields too, so the JSON carries "body": null unless it is assigned.
            /// </summary>
            public object body;

            public RequestUndo()
            {
            }

            public RequestUndo(Header header)
            {
                this.header = header;
            }

            public string ToJson()
            {
                return JsonConvert.SerializeObject(this);
            }
        }

        public class Header
        {
            public string primitive { get; set; }
            public int expirationMilliseconds { get; set; }
            public string transactionId { get; set; }


            public Header(string primitive)
            {
                this.expirationMilliseconds = 0;
                this.transactionId = Guid.NewGuid().ToString();
                this.primitive = primitive;
            }

            /// <summary>
            /// Lets a caller supply the expiration and an existing transaction id instead of the
            /// fresh GUID set by the single-argument constructor.
            /// </summary>
            public Header(string primitive, int expirationMilliseconds, string transactionId)
            {
                this.expirationMilliseconds = expirationMilliseconds;
                this.transactionId = transactionId;
                this.primitive = primitive;
            }
        }

        public class Body
        {
            public string body { get; set; }
        }

        public interface IRequest
        {
            public string ToJson();
        }

    }
}
