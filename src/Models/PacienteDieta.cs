/*
 * Links a patient to a medical order number and date and, optionally, to a diet.
 */
using System.ComponentModel.DataAnnotations;
namespace Endpoints.Models
{
    [Serializable]
    public class PacienteDieta
    {
        [Key]
        public int id { get; set; }
        public int idPaciente { get; set; }
        public string numeroOrdenMedica { get; set; }
        public DateTime? fechaOrdenMedica { get; set; }
        /// <summary>
        /// Nullable, so an order row can exist without a diet; observacion is optional too.
        /// </summary>
        public int? idDieta { get; set; }
        public string? observacion { get; set; }
        public DateTime? fechaEliminacion { get; set; }
    }
}
