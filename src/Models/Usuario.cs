/*
 * User account row that the account controller reads to authenticate and to fill token claims.
 */
using System.ComponentModel.DataAnnotations;

namespace Endpoints.Models
{
    [Serializable]
    public class Usuario
    {
        [Key]
        public int id { get; set; }
        public int idRol { get; set; }
        /// <summary>
        /// Login compares it with the trimmed, lowercased user name, so only lowercase stored
        /// values can match; it also feeds the username claims and the KrakenD reset path.
        /// </summary>
        public string? idExterno { get; set; }
        public string nombre { get; set; }
        public string? imagen { get; set; }
        public string numeroDocumento { get; set; }
        public DateTime fechaNacimiento { get; set; }
        public string genero { get; set; }
        public string? tipoMatricula { get; set; }
        public string? numeroMatricula { get; set; }
        public string? firma { get; set; }
        public string? piso { get; set; }
        public string? area { get; set; }
        public string? unidad { get; set; }
        /// <summary>
        /// Overwritten on each successful Login with the notificationPush value, including null.
        /// </summary>
        public string? pushNotificationID{ get; set; }
        public int activo { get; set; }
        /// <summary>
        /// Login compares this column directly with the submitted password.
        /// </summary>
        public string? token { get; set; }
        public DateTime fechaCreacion { get; set; }
        public DateTime fechaModificacion { get; set; }
        public DateTime? fechaEliminacion { get; set; }
        public DateTime? fechaUltimoLogin { get; set; }
    }
}
