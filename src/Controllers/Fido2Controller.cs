using System.ComponentModel.DataAnnotations;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using Endpoints.Classes;
using Endpoints.Models;
using Fido2NetLib;
using Fido2NetLib.Objects;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace Endpoints.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public class Fido2Controller : ControllerBase
    {
        //public the dependent fido2 object
        private readonly IFido2 _fido2;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IConfiguration _configuration;
        private DBContext _context;
        private static readonly Dictionary<string, CredentialCreateOptions> _pendingCredentials = new Dictionary<string, CredentialCreateOptions>();
        private static readonly Dictionary<string, AssertionOptions> _pendingAssertions = new Dictionary<string, AssertionOptions>();

        private static string FormatException(Exception e)
        {
            return $"{e.Message}{(e.InnerException?.Message ?? string.Empty)}";
        }

        public Fido2Controller(IFido2 fido2, IConfiguration configuration, IHttpContextAccessor httpContextAccessor, DBContext context)
        {
            _fido2 = fido2;
            _configuration = configuration;
            _context = context;
            
            _httpContextAccessor = httpContextAccessor;
        }

        [HttpGet("{username}/credential-options")]
        public CredentialCreateOptions GetCredentialOptions(
                [FromRoute] string username,
                [FromQuery] string displayName,
                [FromQuery] AttestationConveyancePreference? attestationType,
                [FromQuery] AuthenticatorAttachment? authenticator,
                [FromQuery] UserVerificationRequirement? userVerification,
                [FromQuery] ResidentKeyRequirement? residentKey
                )
        {
            try
            {

                var ctx = _httpContextAccessor.HttpContext;
                var deviceGuid =  ctx?.Request.Headers["Device-Guid"].ToString();

                username = username.Trim().ToLower();
                string retUsername = username;

                //Busco si el usuario existe
                Usuario? user =
                    (_context.mibelor_usuarios.FirstOrDefault(u => u.idExterno.Equals(username)));

                if (user is null)
                {
                    return new CredentialCreateOptions { Status = "error", ErrorMessage = "Usuario inexistente" };
                }

                // 1. Get user from DB by username
                var dbUser = new Fido2User
                {
                    DisplayName = user.nombre,
                    Name = username,
                    Id = Encoding.UTF8.GetBytes(username)
                }; // byte representation of userID is required

                // 2. Get user existing keys by username
                List<PublicKeyCredentialDescriptor> existingKeys = new List<PublicKeyCredentialDescriptor>();
                var existingKeysDescriptors = _context.usuarios_credenciales.Where(c => c.UserId.Equals(username) && c.DeviceGuid.Equals(deviceGuid)).Select(c => c.Descriptor).ToList();

                foreach (string descriptor in existingKeysDescriptors)
                {
                    MyPublicKeyCredentialDescriptor myKey = JsonSerializer.Deserialize<MyPublicKeyCredentialDescriptor>(descriptor);
                    existingKeys.Add(myKey.ConvertToPublicKeyCredentialDescriptor());
                }

                // 3. Create options
                var authenticatorSelection = AuthenticatorSelection.Default;
                authenticatorSelection.AuthenticatorAttachment = AuthenticatorAttachment.Platform;
                if (authenticator != null) authenticatorSelection.AuthenticatorAttachment = authenticator;
                if (userVerification.HasValue)
                    authenticatorSelection.UserVerification = userVerification.Value;
                if (residentKey.HasValue)
                    authenticatorSelection.ResidentKey = residentKey.Value;

                var options = _fido2.RequestNewCredential(dbUser, existingKeys, authenticatorSelection, attestationType.GetValueOrDefault(),
                    new AuthenticationExtensionsClientInputs()
                    {
                        Extensions = true,
                        UserVerificationMethod = true,
                        CredProps = true,
                        DevicePubKey = new AuthenticationExtensionsDevicePublicKeyInputs()
                        {
                            Attestation = attestationType?.ToString() ?? AttestationConveyancePreference.None.ToString()
                        }
                    });

                // 4. Temporarily store options, session/in-memory cache/redis/db
                _pendingCredentials[retUsername] = options;

                // 5. return options to client
                
                return options;
            }
            catch (Exception e)
            {
                return new CredentialCreateOptions { Status = "error", ErrorMessage = FormatException(e) };
            }
        }

        [HttpPut("{username}/credential")]
        public async Task<string> CreateCredentialAsync([FromRoute] string username, [FromBody] AuthenticatorAttestationRawResponse attestationResponse, CancellationToken cancellationToken)
        {
            try
            {
                var ctx = _httpContextAccessor.HttpContext;
                var deviceGuid = ctx?.Request.Headers["Device-Guid"].ToString();

                username = username.Trim().ToLower();
                CredentialCreateOptions options = _pendingCredentials[username];


                // 2. Create callback so that lib can verify credential id is unique to this user

                // 3. Verify and make the credentials
                var success = await _fido2.MakeNewCredentialAsync(attestationResponse, options, CredentialIdUniqueToUserAsync, cancellationToken: cancellationToken);

                if (success.Status == "error" || success.Result is null)
                {
                    return success.ErrorMessage is not null ? success.ErrorMessage : String.Empty;
                }


                // 4. Store the credentials in db
                Usuario? user = (_context.mibelor_usuarios.FirstOrDefault(u => u.idExterno.Equals(username)));

                _context.usuarios_credenciales.Add(
                    new Credencial
                    {
                        AttestationFormat = success.Result.AttestationFormat,
                        Id = success.Result.Id,
                        Descriptor = JsonConvert.SerializeObject(new PublicKeyCredentialDescriptor(PublicKeyCredentialType.PublicKey, success.Result.Id, new AuthenticatorTransport[] { AuthenticatorTransport.Internal })),
                        DescriptorId = Convert.ToBase64String(success.Result.Id),
                        PublicKey = success.Result.PublicKey,
                        UserHandle = user.id,
                        SignCount = (int)success.Result.SignCount,
                        RegDate = DateTime.Now,
                        AaGuid = success.Result.AaGuid.ToString(),
                        DevicePublicKeys = JsonConvert.SerializeObject(new List<byte[]>() { success.Result.DevicePublicKey }),
                        Transports = JsonConvert.SerializeObject(success.Result.Transports),
                        IsBackupEligible = success.Result.IsBackupEligible,
                        IsBackedUp = success.Result.IsBackedUp,
                        AttestationObject = success.Result.AttestationObject,
                        AttestationClientDataJson = success.Result.AttestationClientDataJson,

                        UserId = username,
                        DeviceGuid = deviceGuid
                    }
                ); ;

                _context.SaveChanges();

                _pendingCredentials.Remove(username);

                // 5. return OK to client
                
                return "OK";
            }
            catch (Exception e)
            {
                return FormatException(e);
            }
        }

        private static async Task<bool> CredentialIdUniqueToUserAsync(IsCredentialIdUniqueToUserParams args, CancellationToken cancellationToken)
        {
            return true;
        }

        [HttpGet("{username}/assertion-options")]
        [HttpGet("assertion-options")]
        public AssertionOptions MakeAssertionOptions([FromRoute] string username, [FromQuery] UserVerificationRequirement? userVerification)
        {
            try
            {
                var ctx = _httpContextAccessor.HttpContext;
                var deviceGuid = ctx?.Request.Headers["Device-Guid"].ToString();

                List < PublicKeyCredentialDescriptor > existingKeys = new List<PublicKeyCredentialDescriptor>();

                if (!string.IsNullOrEmpty(username))
                {
                    username = username.Trim().ToLower();
                    Usuario? user =
                        (_context.mibelor_usuarios.FirstOrDefault(u => u.idExterno.Equals(username)));


                    if (user is not null) {

                        var existingKeysDescriptors = _context.usuarios_credenciales.Where(c => c.UserId.Equals(username) && c.DeviceGuid.Equals(deviceGuid))
                                                      .Select(c => c.Descriptor).ToList();

                        foreach (string descriptor in existingKeysDescriptors)
                        {
                            MyPublicKeyCredentialDescriptor myKey = 
                                JsonSerializer.Deserialize<MyPublicKeyCredentialDescriptor>(descriptor);

                            existingKeys.Add(myKey.ConvertToPublicKeyCredentialDescriptor());
                        }
                    }
                }

                //Build the options
                var exts = new AuthenticationExtensionsClientInputs
                {
                    UserVerificationMethod = true,
                    Extensions = true,
                    DevicePubKey = new AuthenticationExtensionsDevicePublicKeyInputs()
                };


                var options = _fido2.GetAssertionOptions(
                    existingKeys,
                    userVerification.GetValueOrDefault(UserVerificationRequirement.Discouraged),
                    exts
                );
                _pendingAssertions[new string(options.Challenge.Select(b => (char)b).ToArray())] = options;

                //3. Respond with client with a challenge and other values.
                return options;
            }
            catch (Exception e)
            {
                return new AssertionOptions { Status = "error", ErrorMessage = FormatException(e) };
            }
        }

        // 1. This is called when the user has chosen to authenticate with his device
        // and touched the device, client code would call POST /assertion/response
        [HttpPost("assertion-login")]
        public async Task<IActionResult> MakeAssertionAsync([FromBody] object parametros, CancellationToken cancellationToken)
        {
            try
            {
                // 1. POST: Validate and deserialize
                var raw = System.Text.Json.JsonSerializer.Serialize(parametros);
                AuthenticatorAssertionRawResponse? clientResponse = null;
                PushNotification? pushNotificationDeserializada = null;

                clientResponse = JsonSerializer.Deserialize<AuthenticatorAssertionRawResponse>(raw);
                pushNotificationDeserializada = JsonSerializer.Deserialize<PushNotification>(raw);
                Console.WriteLine($"Push notification: {pushNotificationDeserializada}");


                // 2. POST: Verify that sent data is a proper object
                var clientData = JsonSerializer.Deserialize<AuthenticatorResponse>(clientResponse.Response.ClientDataJson);

                if (clientData == null)
                {
                    return BadRequest(new { error = "Error: Could not deserialize client data" });
                }

                // 3.1 POST: Get stored options that we sent to client
                string challengeAsString = new string(clientData.Challenge.Select(b => (char)b).ToArray());
                
                if (!_pendingAssertions.TryGetValue(challengeAsString, out AssertionOptions? options))
                {
                    return BadRequest(new { error = "Error: Challenge not found, please get a new one via GET /{username?}/assertion-options" });
                }
                _pendingAssertions.Remove(challengeAsString);

                // 4.
                string crId = Convert.ToBase64String(clientResponse.Id);
                Credencial? creds = (_context.usuarios_credenciales.FirstOrDefault(c => c.DescriptorId.Equals(crId)));

                Usuario? userDB = (_context.mibelor_usuarios.FirstOrDefault(u => u.id.Equals(creds.UserHandle)));

                if (!string.IsNullOrEmpty(pushNotificationDeserializada.notificationPush))
                {
                    //nuevo push notificaiton asociado
                    userDB.pushNotificationID = pushNotificationDeserializada.notificationPush;

                    
                }

                //Tomo la fecha de login
                userDB.fechaUltimoLogin = DateTime.Now;
                _context.Entry(userDB).State = EntityState.Modified;

                _context.SaveChanges();



                List<byte[]> dpk = Newtonsoft.Json.JsonConvert.DeserializeObject<List<byte[]>>(creds.DevicePublicKeys);

                // 5 POST Make the assertion
                var res = await _fido2.MakeAssertionAsync(
                    clientResponse,
                    options,
                    creds.PublicKey,
                    dpk,
                    (uint)creds.SignCount,
                    UserHandleOwnerOfCredentialIdAsync,
                    cancellationToken: cancellationToken);

                // 6.
                if (res.Status == "ok")
                {
                    creds.SignCount = creds.SignCount  + 1;

                    if (res.DevicePublicKey != null)
                    {
                        dpk.Add(res.DevicePublicKey);
                        creds.DevicePublicKeys = JsonConvert.SerializeObject(dpk);
                    }

                    _context.Entry(creds).State = EntityState.Modified;

                    _context.SaveChanges();
                }
                else
                {
                    return Unauthorized(new { error = "Error: " + res.ErrorMessage });
                }

                var loginKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_configuration["JWT:Secret"]));

                DateTime? expires;

                expires = (DateTime.Now.AddHours(2 * 24));

                var tokenClaims = getTokenClaims(userDB);

                var creds_ = new SigningCredentials(loginKey, SecurityAlgorithms.HmacSha256);

                var token = new JwtSecurityToken(
                        claims: tokenClaims,
                        signingCredentials: creds_,
                        expires: expires
                    );

                var tokenString = new JwtSecurityTokenHandler().WriteToken(token);

                DateTime exp = token.ValidTo;

                //Notificamos a Orquesta

                var req = Endpoints.Classes.KrakenD.NewRequest("resetservervariables/" + userDB.idExterno);
                var orquestaRes = await Endpoints.Classes.KrakenD.SendKrakenD(this, req, false);
                var errorOrquesta = orquestaRes;

                Console.WriteLine("ORQUESTA: assertion-login " + userDB.idExterno);

                return Ok(new { token = tokenString, expira = token.ValidTo, ok = true });
            }
            catch (Exception e)
            {
                Console.WriteLine("ORQUESTA: assertion-login ERROR");
                return BadRequest(new { error = "Error: " + FormatException(e) });
            }
        }

  
        [HttpPost("assertion-check")]
        public async Task<IActionResult> MakeAssertionCheckAsync([FromBody] AuthenticatorAssertionRawResponse clientResponse, CancellationToken cancellationToken)
        {
            try
            {
                // 2. POST: Verify that sent data is a proper object
                var clientData = JsonSerializer.Deserialize<AuthenticatorResponse>(clientResponse.Response.ClientDataJson);

                if (clientData == null)
                {
                    return BadRequest(new { error = "Error: Could not deserialize client data" });
                }

                string challengeAsString = new string(clientData.Challenge.Select(b => (char)b).ToArray());

                if (!_pendingAssertions.TryGetValue(challengeAsString, out AssertionOptions? options))
                {
                    return BadRequest(new { error = "Error: Challenge not found, please get a new one via GET /{username?}/assertion-options" });
                }
                _pendingAssertions.Remove(challengeAsString);

                string crId = Convert.ToBase64String(clientResponse.Id);
                Credencial? creds = (_context.usuarios_credenciales.FirstOrDefault(c => c.DescriptorId.Equals(crId)));
                Usuario? userDB = (_context.mibelor_usuarios.FirstOrDefault(u => u.id.Equals(creds.UserHandle)));

                List<byte[]> dpk = Newtonsoft.Json.JsonConvert.DeserializeObject<List<byte[]>>(creds.DevicePublicKeys);

                // 5 POST Make the assertion
                var res = await _fido2.MakeAssertionAsync(
                    clientResponse,
                    options,
                    creds.PublicKey,
                    dpk,
                    (uint)creds.SignCount,
                    UserHandleOwnerOfCredentialIdAsync,
                    cancellationToken: cancellationToken);

                // 6.
                if (res.Status == "ok")
                {
                    creds.SignCount = creds.SignCount + 1;

                    if (res.DevicePublicKey != null)
                    {
                        dpk.Add(res.DevicePublicKey);
                        creds.DevicePublicKeys = JsonConvert.SerializeObject(dpk);
                    }

                    _context.Entry(creds).State = EntityState.Modified;

                    _context.SaveChanges();
                }
                else
                {
                    return Unauthorized(new { error = "Error: " + res.ErrorMessage });
                }

                return Ok(new { ok = true });
            }
            catch (Exception e)
            {
                return BadRequest(new { error = "Error: " + FormatException(e) });
            }
        }

        private async Task<bool> UserHandleOwnerOfCredentialIdAsync(IsUserHandleOwnerOfCredentialIdParams args, CancellationToken cancellationToken)
        {
            return true;
        }

        private static List<Claim> getTokenClaims(Usuario user)
        {
            string cacheToken = $"loggedUser-{user.id.ToString()}";
            return new List<Claim>() {
                new Claim("jti", Guid.NewGuid().ToString()),
                new Claim(ClaimTypes.UserData, user.id.ToString()),


                new Claim(ClaimTypes.Role, user.idRol.ToString()),
                new Claim("nombre", user.nombre),
                new Claim("name", user.nombre),
                
                new Claim("username", user.idExterno),
                new Claim("idExterno", user.idExterno),

                new Claim("idRol", user.idRol.ToString()),
                new Claim("id", user.id.ToString()),
                new Claim("cacheToken", cacheToken)
            };
        }
    }
}
