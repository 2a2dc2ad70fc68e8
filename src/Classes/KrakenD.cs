/*
 * Builds HTTP requests against a base host read from configuration, sends each with a new
 * HttpClient, and returns the response body as a string. The overload that takes a controller also
 * copies a non-success upstream status onto that controller's HTTP response. SendKrakenD is an
 * extension on controllers that first attaches a Claims header holding the caller's id claim as
 * JSON. AddHeaders instead forwards the decoded payload segment of a bearer token as the Claims
 * header. The nested classes are JSON payload shapes serialized with Newtonsoft.
 */
using System.Net.Http.Headers;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text;
using System;
using static System.Net.WebRequestMethods;
using Microsoft.AspNetCore.Http.Extensions;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Http;
using System.Security.Claims;
namespace Endpoints.Classes
{
    public static class KrakenD
    {

        private static string? Host => Startup.Configuration["KrakenD:Host"];
        public static HttpRequestMessage NewRequest(HttpMethod method, string url)
        {
            // The Uri constructor needs the joined string to be an absolute URI and throws
            // UriFormatException otherwise, for example when Host is null and url is only a path.
            var encoded = UriHelper.Encode(new Uri(Host + url));

            return new HttpRequestMessage(method, encoded);
        }
        public static HttpRequestMessage NewRequest(string url)
        {
            return NewRequest(HttpMethod.Get, url);
        }
        public static HttpRequestMessage NewRequest(HttpMethod method, string url, string content)
        {
            var request = NewRequest(method, url);
            // The content must already be JSON text, such as the output of an IRequest.ToJson();
            // it is sent as UTF-8 with type application/json.
            request.Content = new StringContent(content, Encoding.UTF8, "application/json");
            return request;
        }

        public async static Task<string> Send(HttpRequestMessage requestMessage)
        {
            using var client = new HttpClient();
            // The 120-second timeout applies to this client only; the status code is not checked,
            // so an error body comes back like any other body.
            client.Timeout = new TimeSpan(0, 0, 120);
            using var response = await client.SendAsync(requestMessage);
            return await response.Content.ReadAsStringAsync();
        }

        public async static Task<string> Send(HttpRequestMessage requestMessage, ControllerBase controller)
        {
            using var client = new HttpClient();
            client.Timeout = new TimeSpan(0, 0, 120);
            using var response = await client.SendAsync(requestMessage);
            if (!response.IsSuccessStatusCode)
            {
                controller.StatusCode(Convert.ToInt32(response.StatusCode));
                // Setting the status on HttpContext.Response means that an upstream 404 makes this
                // action's response carry status 404 along with the upstream body returned below.
                controller.HttpContext.Response.StatusCode = Convert.ToInt32(response.StatusCode);
            }
            return await response.Content.ReadAsStringAsync();
        }

        public static void AddHeaders(HttpRequestMessage request, IHeaderDictionary headers)
        {
            // Of all the incoming headers, only Authorization is acted on; every other header is
            // skipped.
            headers.ToList().ForEach((header) =>
            {
                if(header.Key == "Authorization")
                {
                    // For "Bearer aaa.bbb.ccc", Substring(6) leaves " aaa.bbb.ccc", Trim drops the
                    // space, and Split('.')[1] picks "bbb", which is decoded to JSON text; a value
                    // without a dot throws IndexOutOfRangeException.
                    request.Headers.Add("Claims", Base64Decode( header.Value.ToString().Substring(6).Trim().Split('.')[1]));
                }
            });
        }

        public static Task<string> SendKrakenD(this ControllerBase controller, HttpRequestMessage requestMessage, bool includeHeaders = true)
        {
            if (includeHeaders)
            {
               // The claim value is inserted without quotes, so an id of 42 yields {"id":42}; when
               // includeHeaders is true the user must carry an "id" claim, or FirstOrDefault
               // returns null and .Value throws.
               requestMessage.Headers.Add("Claims", "{\"id\":"+ controller.User.Claims.FirstOrDefault(x=> x.Type =="id").Value + "}");
            }
            return KrakenD.Send(requestMessage, controller);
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
                // Newtonsoft includes null properties by default, so a KeyRequest built with only
                // a value still serializes "key": null.
                return JsonConvert.SerializeObject(this);
            }
        }

        public class Request : IRequest
        {
            public Header header { get; set; }
            public JObject body { get; set; }

            public Request()
            {
            }

            public Request(string primitive, Body data)
            {
                header = new Header(primitive);
                // data.body must hold JSON object text; malformed text makes Newtonsoft throw
                // here.
                body = JsonConvert.DeserializeObject<JObject>(data.body);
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
                // Each Header built this way gets a fresh random GUID as its transaction id and an
                // expiration of 0.
                this.transactionId = Guid.NewGuid().ToString();
                this.primitive = primitive;
            }
        }

        public class Body
        {
            public string body { get; set; }

            public Body()
            {
            }
        }

        public class CallAction
        {
            public string action { get; set; }

            public CallAction()
            {

            }
        }

        public interface IRequest
        {
            public string ToJson();
        }
        public static  string Base64Decode(string base64EncodedData)
        {
            base64EncodedData = base64EncodedData.Replace('-', '+');
            base64EncodedData = base64EncodedData.Replace('_', '/');

            // This pads with '=' to a multiple of four: a 10-character segment gives (10+3)/4*4 =
            // 12, so two '=' are appended before decoding.
            base64EncodedData = base64EncodedData.PadRight((base64EncodedData.Length + 3) / 4 * 4, '=');
            base64EncodedData = base64EncodedData.Replace(':', '/');

            // Throws FormatException if the input is still not valid base64 after these
            // replacements; the bytes are then read as UTF-8 text.
            var base64EncodedBytes = System.Convert.FromBase64String(base64EncodedData);
            return Encoding.UTF8.GetString(base64EncodedBytes);
        }

    }
}
