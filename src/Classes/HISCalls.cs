using Endpoints.Models;
using System.Security.Cryptography;

namespace Endpoints.Classes
{
    public static class HISCalls
    {
        public static string GetBodyAuth(Endpoints.Models.Login model) { 
        
            string body = @$"{{
                        ""user"": ""{model.usuario}"",
                        ""pass"": ""{model.password}""
                      }}";
            return body;
        }


    }
}
