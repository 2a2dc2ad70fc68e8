/*
 * Builds a JSON envelope with a DO_CREATE primitive, a fresh transaction id, a local timestamp,
 * the user ids and the message fields, then POSTs it to urlHost + "/do/mensajes". The reply is
 * parsed into an ExpandoObject. Any exception along the way is written to the console and turns
 * into a null result, so callers must check for null. PushNotification holds a single string
 * property.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Dynamic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using static Endpoints.Classes.NetworkCall;
using Newtonsoft.Json.Linq;
using static System.Net.WebRequestMethods;


namespace Endpoints.Classes
{
    public class PushNotification
    {
        public string notificationPush { get; set; }
    }

    public class SendMessage
    {
        public async Task<object> enviarMensaje(string urlHost, int idUsuarioOrigen, int idUsuarioDestino, string titulo, string mensaje)
        {
            try
            {
                var transactionId = Guid.NewGuid().ToString();
                // The "s" format gives a yyyy-MM-ddTHH:mm:ss value in local time with no offset.
                var fechaHora = DateTime.Now.ToString("s", CultureInfo.InvariantCulture);
                // JsonConvert.ToString adds quotes and escapes, so a title containing a quote or a
                // newline still yields valid JSON; the integer ids are inserted raw.
                var tituloJson = JsonConvert.ToString(titulo);
                var mensajeJson = JsonConvert.ToString(mensaje);

                var json = $@"
                    {{
                        ""header"": {{
                            ""primitive"": ""DO_CREATE"",
                            ""expirationMilliseconds"": 0,
                            ""transactionId"": ""{transactionId}""
                        }},
                        ""body"": {{
                            ""fechaHora"": ""{fechaHora}"",
                            ""idUsuarioDestino"": {idUsuarioDestino},
                            ""idUsuarioOrigen"": {idUsuarioOrigen},
                            ""estadoMensaje"": ""ENVIADO"",
                            ""titulo"": {tituloJson},
                            ""mensaje"": {mensajeJson},
                            ""accion"": ""NINGUNA"",
                            ""idEntidad"": null      
                        }}
                    }}";

                var url = $"{urlHost}/do/mensajes";
                var request = NetworkCall.NewRequestInternal(HttpMethod.Post, url, json);
                // A timeout of 0 keeps HttpClient's default timeout, and SendSync blocks this
                // thread until the response arrives.
                var response = await NetworkCall.SendSync(request, 0);

                // A reply that is not a JSON object throws here and is caught below.
                return JsonConvert.DeserializeObject<ExpandoObject>(response, new ExpandoObjectConverter());
            }
            catch (Exception e)
            {
                Console.WriteLine("Excepcion: " + e.Message);
                return null;
            }
        }
    }
}
