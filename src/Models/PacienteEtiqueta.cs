/*
 * Link row that joins a patient id to a label id, with a nullable fechaEliminacion date.
 */
using System.ComponentModel.DataAnnotations;
namespace Endpoints.Models
{
    [Serializable]
    public class PacienteEtiqueta
    {
        [Key]
        public int id { get; set; }
        public int idPaciente { get; set; }
        public int idEtiqueta { get; set; }
        public DateTime? fechaEliminacion { get; set; }
    }
}
