/*
 * Label catalogue row with a code, name and type text, front and background colour strings, and a
 * nullable fechaEliminacion date.
 */
using System.ComponentModel.DataAnnotations;

namespace Endpoints.Models
{
    [Serializable]
    public class Etiqueta
    {
        [Key]
        public int id { get; set; }
        public string codigo { get; set; }
        public string nombre { get; set; }
        public string tipo { get; set; }
        public string colorFrente { get; set; }
        public string colorFondo { get; set; }
        public DateTime? fechaEliminacion { get; set; }
    }
}
