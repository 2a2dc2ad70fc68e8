/*
 * Allergy catalogue row with an integer key, code, name and a nullable fechaEliminacion date.
 */
using System.ComponentModel.DataAnnotations;

namespace Endpoints.Models
{
    [Serializable]
    public class Alergia
    {
        [Key]
        public int id { get; set; }
        public string codigo { get; set; }
        public string nombre { get; set; }
        public DateTime? fechaEliminacion { get; set; }
    }
}
