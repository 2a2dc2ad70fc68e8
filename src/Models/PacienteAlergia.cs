/*
 * Link row that joins a patient id to an allergy id, with a nullable fechaEliminacion date.
 */
using System.ComponentModel.DataAnnotations;
namespace Endpoints.Models
{
    [Serializable]
    public class PacienteAlergia
    {
        [Key]
        public int id { get; set; }
        public int idPaciente { get; set; }
        public int idAlergia { get; set; }
        public DateTime? fechaEliminacion { get; set; }
    }
}
