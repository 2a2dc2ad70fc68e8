/*
 * Patient record keyed by id, holding episode and stay details, diet follow-up and fasting fields,
 * and the latest vital measurements.
 */
using System.ComponentModel.DataAnnotations;

namespace Endpoints.Models
{
    [Serializable]
    public class Paciente
    {
        [Key]
        public int id { get; set; }
        public string episodio { get; set; }
        public string nhc { get; set; }
        public string nombre { get; set; }
        /// <summary>
        /// Age is kept as text, not as a number.
        /// </summary>
        public string edad { get; set; }
        public string unidad { get; set; }
        public string cama { get; set; }
        public string servicio { get; set; }
        public string profesionalResponsable { get; set; }
        public string financiador { get; set; }
        public DateTime fechaInternacion { get; set; }
        public string motivoInternacion { get; set; }
        public int? seguimientoDieta { get; set; }
        public string obsGeneral { get; set; }
        /// <summary>
        /// Nullable integer; ayunoDesde and ayunoHasta are separate nullable bounds, so either can
        /// be set without the other.
        /// </summary>
        public int? ayuno { get; set; }
        public DateTime? ayunoDesde { get; set; }
        public DateTime? ayunoHasta { get; set; }
        /// <summary>
        /// Each measurement is a nullable decimal paired with its own fechaHora timestamp, so one
        /// can be recorded without the others.
        /// </summary>
        public decimal? presionSistolica { get; set; }
        public decimal? presionDiastolica { get; set; }
        public DateTime? fechaHoraPresion { get; set; }
        public decimal? peso { get; set; }
        public DateTime? fechaHoraPeso { get; set; }
        public decimal? talla { get; set; }
        public DateTime? fechaHoraTalla { get; set; }
        public decimal? glucemia { get; set; }
        public DateTime? fechaHoraGlucemia { get; set; }
        public DateTime? fechaEliminacion { get; set; }
    }
}
