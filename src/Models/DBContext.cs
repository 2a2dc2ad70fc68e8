/*
 * Entity Framework Core context that exposes each model as a DbSet; by convention each property
 * name is used as its table name.
 */
using Microsoft.EntityFrameworkCore;

namespace Endpoints.Models
{
    public class DBContext : DbContext
    {
        public DBContext(DbContextOptions<DBContext> options) : base(options)
        {

        }
        public DbSet<Usuario> ntrcn_usuarios { get; set; }
        public DbSet<Paciente> ntrcn_pacientes { get; set; }
        public DbSet<PacienteAlergia> ntrcn_pacientes_alergias { get; set; }
        public DbSet<PacienteDieta> ntrcn_pacientes_dietas { get; set; }
        public DbSet<PacienteEtiqueta> ntrcn_pacientes_etiquetas { get; set; }
        public DbSet<PacienteNovedad> ntrcn_pacientes_novedades { get; set; }
        public DbSet<Dieta> ntrcn_dietas { get; set; }
        public DbSet<Cpa> ntrcn_cpas { get; set; }
        /// <summary>
        /// Maps DietaCpa, which is keyed by idDieta, so each diet id can appear in only one row of
        /// this set.
        /// </summary>
        public DbSet<DietaCpa> v_ntrcn_dietas_cpa_reversa { get; set; }
        public DbSet<Alergia> ntrcn_alergias { get; set; }
        public DbSet<Etiqueta> ntrcn_etiquetas { get; set; }
        /// <summary>
        /// Login queries this set to see whether the calling device already has a credential for
        /// the user.
        /// </summary>
        public DbSet<Credencial> usuarios_credenciales { get; set; }
    }
}
