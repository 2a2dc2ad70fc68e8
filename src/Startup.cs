/*
 * Registers the controllers, a MySQL-backed DBContext, one shared IFido2 instance, JWT bearer
 * authentication and the Sincronizacion background service. ConfigureServices runs before
 * Configure and reads the connection string, the Fido2 settings and the JWT secret from
 * configuration. The configuration is also kept in a static property, so code outside dependency
 * injection can read it once Startup has been constructed.
 */
using System.Text;
using Endpoints.Models;
using Endpoints.Services;
using Fido2NetLib;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;

namespace Endpoints
{
    public class Startup
    {
        /// <summary>
        /// Static and set only by the constructor, so it stays null until the host builds Startup.
        /// </summary>
        public static IConfiguration Configuration { get; private set; }

        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public void ConfigureServices(IServiceCollection services)
        {
            services.AddControllers();
            services.AddHttpContextAccessor();
            var connectionString = Configuration.GetConnectionString("DefaultConnection");
            // ServerVersion.AutoDetect opens a connection to read the server version, so the
            // database must be reachable whenever these options are built.
            services.AddDbContext<DBContext>(options => options.UseMySql(connectionString, ServerVersion.AutoDetect(connectionString)));
            services.AddSingleton<IFido2>(new Fido2(new Fido2Configuration
            {
                ServerDomain = Configuration["Fido2:ServerDomain"],
                ServerName = Configuration["Fido2:ServerName"],
                Origins = Configuration.GetSection("Fido2:Origins").Get<HashSet<string>>()
            }, null));
            // Tokens are checked against this symmetric key only, because issuer and audience are
            // not compared.
            services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
                .AddJwtBearer(options => options.TokenValidationParameters = new TokenValidationParameters
                {
                    ValidateIssuer = false,
                    ValidateAudience = false,
                    IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(Configuration["JWT:Secret"]))
                });
            services.AddHostedService<Sincronizacion>();
        }

        public void Configure(IApplicationBuilder app)
        {
            app.UseRouting();
            // Authentication and authorization sit between UseRouting and UseEndpoints so the user
            // is known and the chosen endpoint's authorization rules apply before a controller
            // runs.
            app.UseAuthentication();
            app.UseAuthorization();
            app.UseEndpoints(endpoints => endpoints.MapControllers());
        }
    }
}
