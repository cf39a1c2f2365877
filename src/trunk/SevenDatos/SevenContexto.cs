/*
 * EF Core context for the system database, which runs on PostgreSQL through Npgsql. Crear decrypts
 * the stored connection string and rejects any engine other than POSTGRES. The constructor takes
 * an already decrypted string, which OnConfiguring passes to UseNpgsql. OnModelCreating gives
 * every entity its primary key by naming rule and maps date columns to timestamp without time
 * zone. It then declares the foreign key behind each navigation.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using System;
using System.Linq;
using UtilesGenerales;

namespace SevenDatos
{
    /// <summary>
    /// Contexto de la base de datos del sistema: una entidad por tabla, con clave IdNombreDeLaEntidad.
    /// </summary>
    public class SevenContexto : DbContext
    {
        #region Atributos

        /// <summary>
        /// Plain, already decrypted connection string, read on each OnConfiguring call.
        /// </summary>
        private string mConnectionString;

        #endregion Atributos

        #region Constructores

        /// <summary>
        /// Expects a decrypted string. Code holding the encrypted form should call Crear instead.
        /// </summary>
        public SevenContexto(string pConnectionStringDesencriptado)
        {
            this.mConnectionString = pConnectionStringDesencriptado;
        }

        /// <summary>
        /// Crea el contexto a partir del connection string encriptado del sistema.
        /// </summary>
        public static SevenContexto Crear(string pConnectionStringEncriptado)
        {
            // The returned info carries both the decrypted string and the engine type.
            ConnectionStringInfo unaInfo = UtilesGral.DesencriptarConnectionString(true, string.Empty, string.Empty, true, pConnectionStringEncriptado);
            // Exact, case-sensitive comparison, so an engine reported as "postgres" also throws
            // NotSupportedException.
            if (unaInfo.TipoMotor != "POSTGRES")
                throw new NotSupportedException("La base de datos del sistema debe ser POSTGRES");
            return new SevenContexto(unaInfo.ConnectionStringDesencriptado);
        }

        #endregion Constructores

        #region Tablas

        public DbSet<Instalacion> Instalacion { get; set; }
        public DbSet<Empresa> Empresa { get; set; }
        public DbSet<AtributoEmpresa> AtributoEmpresa { get; set; }
        public DbSet<Usuario> Usuario { get; set; }
        public DbSet<RolEmpresa> RolEmpresa { get; set; }
        public DbSet<EmpresaUsuario> EmpresaUsuario { get; set; }
        public DbSet<Sesion> Sesion { get; set; }
        public DbSet<Entidad> Entidad { get; set; }
        public DbSet<AccionEntidad> AccionEntidad { get; set; }
        public DbSet<AccionEntidadRolEmpresa> AccionEntidadRolEmpresa { get; set; }
        public DbSet<AccionEntidadRolEmpresaDato> AccionEntidadRolEmpresaDato { get; set; }
        public DbSet<Menu> Menu { get; set; }
        public DbSet<Padnom> Padnom { get; set; }
        public DbSet<AccionSistema> AccionSistema { get; set; }
        public DbSet<Defscom> Defscom { get; set; }
        public DbSet<ParametroGlobal> ParametroGlobal { get; set; }
        public DbSet<ParametroGlobalEmpresaUsuario> ParametroGlobalEmpresaUsuario { get; set; }
        public DbSet<Modulo> Modulo { get; set; }
        public DbSet<ActualizadorParsys> ActualizadorParsys { get; set; }
        public DbSet<Actualizador> Actualizador { get; set; }
        public DbSet<ActualizadorXEmpresa> ActualizadorXEmpresa { get; set; }
        public DbSet<EmpresaActualizador> EmpresaActualizador { get; set; }
        public DbSet<MensajeGeneradoPsig> MensajeGeneradoPsig { get; set; }
        public DbSet<LogEntidad> LogEntidad { get; set; }
        public DbSet<LogError> LogError { get; set; }

        #endregion Tablas

        #region Configuracion

        protected override void OnConfiguring(DbContextOptionsBuilder pOptionsBuilder)
        {
            pOptionsBuilder.UseNpgsql(this.mConnectionString);
        }

        protected override void OnModelCreating(ModelBuilder pModelBuilder)
        {
            foreach (IMutableEntityType unTipo in pModelBuilder.Model.GetEntityTypes())
            {
                // The key is the property named Id plus the class name, for example Menu gives
                // IdMenu and LogError gives IdLogError. EF Core's own key convention looks for Id
                // or MenuId, so it would not find these.
                unTipo.SetPrimaryKey(unTipo.FindProperty("Id" + unTipo.ClrType.Name));
                foreach (IMutableProperty unaPropiedad in unTipo.GetProperties().Where(p => p.ClrType == typeof(DateTime) || p.ClrType == typeof(DateTime?)))
                {
                    // Applies to every DateTime and DateTime? property, such as Sesion.FechaInicio
                    // and LogError.Fecha.
                    unaPropiedad.SetColumnType("timestamp without time zone");
                }
            }
            // Each relation names its foreign key property explicitly. WithMany() without a lambda
            // means the principal has no collection pointing back.
            pModelBuilder.Entity<Empresa>().HasOne(e => e.Instalacion).WithMany().HasForeignKey(e => e.IdInstalacion);
            pModelBuilder.Entity<EmpresaUsuario>().HasOne(e => e.Empresa).WithMany().HasForeignKey(e => e.IdEmpresa);
            pModelBuilder.Entity<EmpresaUsuario>().HasOne(e => e.RolEmpresa).WithMany().HasForeignKey(e => e.IdRolEmpresa);
            pModelBuilder.Entity<Sesion>().HasOne(s => s.Empresa).WithMany().HasForeignKey(s => s.IdEmpresa);
            pModelBuilder.Entity<AccionEntidad>().HasOne(a => a.Entidad).WithMany().HasForeignKey(a => a.IdEntidad);
            pModelBuilder.Entity<AccionEntidadRolEmpresa>().HasOne(a => a.AccionEntidad).WithMany().HasForeignKey(a => a.IdAccionEntidad);
            // The two collection relations use WithOne() without a lambda, so the child rows have
            // no navigation back to their parent.
            pModelBuilder.Entity<AccionEntidadRolEmpresa>().HasMany(a => a.AccionEntidadRolEmpresaDato).WithOne().HasForeignKey(d => d.IdAccionEntidadRolEmpresa);
            pModelBuilder.Entity<Menu>().HasOne(m => m.Empresa).WithMany().HasForeignKey(m => m.IdEmpresa);
            pModelBuilder.Entity<Padnom>().HasOne(p => p.Empresa).WithMany().HasForeignKey(p => p.IdEmpresa);
            pModelBuilder.Entity<ParametroGlobalEmpresaUsuario>().HasOne(p => p.ParametroGlobal).WithMany().HasForeignKey(p => p.IdParametroGlobal);
            pModelBuilder.Entity<ActualizadorXEmpresa>().HasMany(a => a.EmpresaActualizador).WithOne().HasForeignKey(e => e.IdActualizadorXEmpresa);
        }

        #endregion Configuracion
    }
}
