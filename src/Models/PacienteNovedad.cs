/*
 * Change record for a patient: the change type, when it happened, the old and new values as text,
 * and an integer read marker.
 */
using System.ComponentModel.DataAnnotations;
namespace Endpoints.Models
{
    [Serializable]
    public class PacienteNovedad
    {
        [Key]
        public int id { get; set; }
        /// <summary>
        /// Nullable, so a change can be stored without an acting user.
        /// </summary>
        public int? idUsuario { get; set; }
        public int idPaciente { get; set; }
        public int idPacienteNovedadTipo { get; set; }
        public DateTime fecha { get; set; }
        public string? valorAnterior { get; set; }
        public string? valorActual { get; set; }
        public int leida { get; set; }
        public DateTime? fechaEliminacion { get; set; }
    }
}
