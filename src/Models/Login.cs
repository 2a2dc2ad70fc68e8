/*
 * Request body for Login; of its fields, only usuario, password and notificationPush are read
 * there.
 */
namespace Endpoints.Models
{
    public class Login
    {
        public string usuario { get; set; }
        public string password { get; set; }
        public string terminos { get; set; } // S o N
        public string? notificationPush { get; set; }
        public string? piso { get; set; }
    }
}
