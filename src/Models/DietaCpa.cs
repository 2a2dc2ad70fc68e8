/*
 * One row per diet id, carrying the diet name and a single cpasOrdered text value.
 */
using System.ComponentModel.DataAnnotations;

namespace Endpoints.Models
{
    [Serializable]
    public class DietaCpa
    {
        [Key]
        public int idDieta { get; set; }
        public string nombreDieta { get; set; }
        public string cpasOrdered { get; set; }
    }
}
