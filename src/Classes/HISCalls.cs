/*
 * Builds a JSON request body with "user" and "pass" properties from a Login model, using
 * JsonConvert.ToString so each value is quoted and escaped.
 */
using Endpoints.Models;
using Newtonsoft.Json;
using System.Security.Cryptography;

namespace Endpoints.Classes
{
    public static class HISCalls
    {
        public static string GetBodyAuth(Endpoints.Models.Login model) { 
        
            return @$"{{
                        ""user"": {JsonConvert.ToString(model.usuario)},
                        ""pass"": {JsonConvert.ToString(model.password)}
                      }}";
        }


    }
}
