/*
 * Issues signed 48-hour JWTs for users of ntrcn_usuarios through three entry points: a password
 * login, a redirect that puts a token into a URL, and a re-login from the caller's existing
 * claims. Each path loads a Usuario, builds the same claim list in getTokenClaims, and signs it
 * with HMAC-SHA256 using the JWT:Secret configuration value. It then asks KrakenD to reset
 * server-side variables keyed by the user before answering. Login also reports whether the calling
 * device already has a stored credential for that user.
 */
using Endpoints.Services;
using System.Net.Http;
using System;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Endpoints.Models;
using System.Security.Claims;
using System.IdentityModel.Tokens.Jwt;
using Microsoft.IdentityModel.Tokens;
using System.Text;
using Endpoints.Classes;
using Microsoft.AspNetCore.Http;
using Fido2NetLib;
using Microsoft.EntityFrameworkCore;

namespace Endpoints.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class AccountController : ControllerBase
    {
        /// <summary>
        /// Source of JWT:Secret; if the value is missing, Encoding.UTF8.GetBytes throws, and inside
        /// Login that ends in the catch's Unauthorized response.
        /// </summary>
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Used only to read the Device-Guid request header in Login.
        /// </summary>
        private readonly IHttpContextAccessor _httpContextAccessor;
        private DBContext _context;
        public AccountController(IConfiguration configuration, IHttpContextAccessor httpContextAccessor, DBContext context)
        {
            this._configuration = configuration;
            this._context = context;
            this._httpContextAccessor = httpContextAccessor;
        }

        [HttpPost, Route("Login")]
        public async Task<IActionResult> Login([FromBody] Login model)
        {
            // Stage label that the catch block appends to the log line and the error response:
            // empty until the model is checked, then "autenticando".
            string errorReturn = "";
            try
            {
                // A missing header gives an empty string, and that empty value is what the
                // credential lookup below compares against.
                string deviceGuid = _httpContextAccessor.HttpContext?.Request.Headers["Device-Guid"].ToString();
                Usuario user = null;
                bool existe = false;
                // Checked before the user name is touched, so an empty password is rejected
                // without a database query.
                if (string.IsNullOrEmpty(model.password))
                {
                    return Unauthorized("Por favor, ingresá una contraseña");
                }
                // User names are compared in trimmed lowercase form, so " Admin " is looked up as
                // "admin"; a null usuario throws here and ends in the catch's Unauthorized.
                model.usuario = model.usuario.Trim().ToLower();
                if (ModelState.IsValid)
                {
                    errorReturn = "autenticando";
                    // The password is compared directly with the stored token column; the query is
                    // untracked, so the entity has to be attached through Entry(...).State before
                    // SaveChanges writes it.
                    user = _context.ntrcn_usuarios.AsNoTracking().FirstOrDefault(u => u.idExterno == model.usuario && u.token == model.password);
                    if (user != null)
                    {
                        user.fechaUltimoLogin = DateTime.Now;
                        user.fechaModificacion = DateTime.Now;
                        // Replaced on every successful login, with null when the client sends no
                        // notificationPush.
                        user.pushNotificationID = model.notificationPush;
                        _context.Entry(user).State = Microsoft.EntityFrameworkCore.EntityState.Modified;
                        _context.SaveChanges();
                        existe = true;
                    }
                }
                // Covers both an invalid model state and a missing matching row, with the same
                // message for each.
                if (!existe)
                {
                    return Unauthorized("Usuario o contraseña incorrectos");
                }
                // The timestamps are set and saved a second time on the entity that is already
                // attached.
                user.fechaUltimoLogin = DateTime.Now;
                user.fechaModificacion = DateTime.Now;
                _context.Entry(user).State = Microsoft.EntityFrameworkCore.EntityState.Modified;
                _context.SaveChanges();

                var authSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_configuration["JWT:Secret"]));
                // Local time plus 48 hours; JwtSecurityToken stores exp as a UTC instant, and
                // ValidTo returns it in UTC.
                DateTime? expiration = DateTime.Now.AddHours(48);
                List<Claim> authClaims = getTokenClaims(user!);
                var signingCredentials = new SigningCredentials(authSigningKey, SecurityAlgorithms.HmacSha256);
                var token = new JwtSecurityToken(expires: expiration, claims: authClaims, signingCredentials: signingCredentials);

                // True when a credential row has this user's id as UserHandle and the header value
                // as DeviceGuid.
                bool registrado = _context.usuarios_credenciales.Any(c => c.UserHandle.Equals(user.id) && c.DeviceGuid.Equals(deviceGuid));

                // limpiamos variables de express (termina con sessionId en el cacheToken)
                System.Net.Http.HttpRequestMessage request = KrakenD.NewRequest("resetservervariables/" + user.idExterno);
                // The reset is awaited before the token is returned; an exception from it is
                // caught below and reported with stage "autenticando".
                await KrakenD.SendKrakenD(this, request, false);
                Console.WriteLine("ORQUESTA: Limpiando variables en login " + user.idExterno);
                return Ok(new
                {
                    token = new JwtSecurityTokenHandler().WriteToken(token),
                    expiration = token.ValidTo,
                    registrado = registrado
                });

            }
            catch (Exception ex)
            {
                Console.WriteLine("LOGIN ERROR " + errorReturn + ": " + ex.Message);
                return Unauthorized("Ha ocurrido un error durante el ingreso: " + errorReturn);
            }
        }

        [HttpGet()]
        [Authorize]
        [Route("RedirectOrquesta")]
        public async Task<IActionResult> RedirectOrquesta(string url)
        {
            string cacheToken = "";
            try
            {
                // Everything after the last "id=" is taken as the user id, so "page?id=42" gives
                // 42; a trailing parameter such as "id=42&x=1" makes Int32.Parse throw, which
                // leaves cacheToken empty and the URL unchanged.
                int idUsuario = Int32.Parse(url.Substring(url.LastIndexOf("id=") + 3));
                // If no user matches, getTokenClaims throws on the null user and the catch below
                // handles it.
                Usuario user = _context.ntrcn_usuarios.FirstOrDefault(u => u.id == idUsuario);
                var authSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_configuration["JWT:Secret"]));
                DateTime? expiration = DateTime.Now.AddHours(48);
                List<Claim> authClaims = getTokenClaims(user!);
                var signingCredentials = new SigningCredentials(authSigningKey, SecurityAlgorithms.HmacSha256);
                var token = new JwtSecurityToken(expires: expiration, claims: authClaims, signingCredentials: signingCredentials);
                cacheToken = $"loggedUser-{user.id}";
                // The signed token replaces every "{_jwt}" placeholder in the target URL.
                url = url.Replace("{_jwt}", new JwtSecurityTokenHandler().WriteToken(token));
            }
            catch (Exception ex)
            {
                Console.WriteLine("ORQUESTA: URL REDIRECT ERROR "+ex.Message);
            }

            // Runs even after a failure above, and then the path ends with an empty cacheToken;
            // unlike Login, the key here is loggedUser-<id>, not idExterno.
            System.Net.Http.HttpRequestMessage request = KrakenD.NewRequest("resetservervariables/" + cacheToken);
            await KrakenD.SendKrakenD(this, request);
            Console.WriteLine("ORQUESTA: Redireccionado " + cacheToken);
            return Redirect(url);
        }

        [HttpPost, Route("ReLogin")]
        public async Task<IActionResult> ReLogin()
        {
            int idUsuario = 0;
            try
            {
                // A missing UserData claim makes .Value throw, and so does a non-numeric value;
                // both give 400.
                idUsuario = Convert.ToInt32(User.Claims.FirstOrDefault(x => x.Type == ClaimTypes.UserData).Value);
            }
            catch (Exception ex)
            {
                return BadRequest();
            }
            Usuario user = _context.ntrcn_usuarios.FirstOrDefault(u => u.id.Equals(idUsuario));
            if (user == null)
            {
                return BadRequest();
            }

            // No password check happens here: the new token rests only on the current principal's
            // claims, and its 48-hour lifetime starts again from now.
            var authSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_configuration["JWT:Secret"]));
            DateTime? expiration = DateTime.Now.AddHours(48);
            List<Claim> authClaims = getTokenClaims(user!);
            var signingCredentials = new SigningCredentials(authSigningKey, SecurityAlgorithms.HmacSha256);
            var token = new JwtSecurityToken(expires: expiration, claims: authClaims, signingCredentials: signingCredentials);
            // limpiamos variables de express (termina con sessionId en el cacheToken)
            System.Net.Http.HttpRequestMessage request = KrakenD.NewRequest("resetservervariables/" + user.idExterno);
            // Unlike in Login, an exception from this call is not caught in this method.
            await KrakenD.SendKrakenD(this, request);

            Console.WriteLine("ORQUESTA: Relogin " + user.idExterno);
            return Ok(new
            {
                token = new JwtSecurityTokenHandler().WriteToken(token),
                expiration = token.ValidTo,
            });

        }

        /// <summary>
        /// Builds the claim set shared by all three token paths. The id and role appear both as
        /// standard ClaimTypes, which ReLogin reads back, and as plain named claims. A fresh Jti on
        /// each call makes every issued token distinct. The Claim constructor throws on a null
        /// value, so a user with a null nombre or idExterno cannot get a token. For id 7,
        /// cacheToken is "loggedUser-7", the same key that RedirectOrquesta sends to KrakenD.
        /// </summary>
        private static List<Claim> getTokenClaims(Usuario user)
        {
            string cacheToken = $"loggedUser-{user.id}";
            return new List<Claim>()
            {
                new Claim(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString()),
                new Claim(ClaimTypes.UserData, user!.id.ToString()), // id
                new Claim(ClaimTypes.Role, user!.idRol.ToString()),// rol id
                new Claim("nombre", user!.nombre), // name
                new Claim("name", user!.nombre), // name
                new Claim("username", user!.idExterno)  ,//username
                new Claim("idExterno", user.idExterno) , //username
                new Claim("idRol", user.idRol.ToString()), // rol id
                new Claim("id", user.id.ToString()) ,//usuario id
                new Claim("cacheToken", cacheToken),
            };
        }
    }
}
