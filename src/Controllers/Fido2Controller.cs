/*
 * Implements WebAuthn registration and login over HTTP with Fido2NetLib, storing credentials and
 * users through DBContext. Registration takes two calls: GET credential-options builds creation
 * options and keeps them in a static dictionary under the normalized username, then PUT credential
 * verifies the authenticator's attestation against them and saves a Credencial row. Login also
 * takes two calls: GET assertion-options keeps assertion options under their challenge, then POST
 * assertion-login or assertion-check finds them by the challenge inside the client data, verifies
 * the signature with the stored public key and saves the new signature counter. Only
 * assertion-login also updates the user, issues a JWT and sends a reset request for that user. The
 * credentials offered in both options responses are limited to rows stored with the caller's
 * Device-Guid request header.
 */
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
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
    /// <summary>
    /// Controllers are created per request, so the state that must outlive a request between the
    /// options call and the response call lives in the two static dictionaries below.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    public class Fido2Controller : ControllerBase
    {
        //public the dependent fido2 object
        private readonly IFido2 _fido2;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IConfiguration _configuration;
        private DBContext _context;
        /// <summary>
        /// Registration options waiting for their PUT, keyed by trimmed lower-case username; a
        /// second options request for the same user replaces the first. Being static and in memory,
        /// entries are shared by every request and are lost on restart.
        /// </summary>
        private static readonly ConcurrentDictionary<string, CredentialCreateOptions> _pendingCredentials = new ConcurrentDictionary<string, CredentialCreateOptions>();
        /// <summary>
        /// Assertion options waiting for a login or check call, keyed by the challenge bytes turned
        /// into a string; entries are removed when a response presents that challenge.
        /// </summary>
        private static readonly ConcurrentDictionary<string, AssertionOptions> _pendingAssertions = new ConcurrentDictionary<string, AssertionOptions>();

        /// <summary>
        /// Joins the outer and inner messages with no separator, e.g. "Failed" and "Timeout" give
        /// "FailedTimeout"; with no inner exception only the outer message is returned.
        /// </summary>
        private static string FormatException(Exception e)
        {
            return $"{e.Message}{(e.InnerException?.Message ?? string.Empty)}";
        }

        /// <summary>
        /// Serializes the library options with the Web defaults (camelCase names) and adds "status"
        /// and "errorMessage", so success responses carry the same two fields as the error objects
        /// the endpoints return.
        /// </summary>
        private static JsonNode WithStatusOk<T>(T options)
        {
            var node = JsonSerializer.SerializeToNode(options, JsonSerializerOptions.Web);
            node["status"] = "ok";
            node["errorMessage"] = "";
            return node;
        }

        public Fido2Controller(IFido2 fido2, IConfiguration configuration, IHttpContextAccessor httpContextAccessor, DBContext context)
        {
            _fido2 = fido2;
            _configuration = configuration;
            _context = context;
            
            _httpContextAccessor = httpContextAccessor;
        }

        /// <summary>
        /// Failures are returned as HTTP 200 with status "error", so clients must check the status
        /// field rather than the HTTP code.
        /// </summary>
        [HttpGet("{username}/credential-options")]
        public ActionResult<CredentialCreateOptions> GetCredentialOptions(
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
                // Null when there is no HttpContext and an empty string when the header is absent;
                // that value is then compared against DeviceGuid in the query below.
                var deviceGuid =  ctx?.Request.Headers["Device-Guid"].ToString();

                // Normalization must match the registration and options lookups, because the same
                // string is the dictionary key and the UserId stored on the credential.
                username = username.Trim().ToLower();

                //Busco si el usuario existe
                Usuario? user =
                    (_context.ntrcn_usuarios.FirstOrDefault(u => u.idExterno.Equals(username)));

                if (user is null)
                {
                    return Ok(new { status = "error", errorMessage = "Usuario inexistente" });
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
                // Only keys registered from this same device are excluded from re-registration;
                // keys the user registered from other devices are not sent in the exclude list.
                var existingKeysDescriptors = _context.usuarios_credenciales.Where(c => c.UserId.Equals(username) && c.DeviceGuid.Equals(deviceGuid)).Select(c => c.Descriptor).ToList();

                foreach (string descriptor in existingKeysDescriptors)
                {
                    // Descriptors are written with Newtonsoft in CreateCredentialAsync and read
                    // back here with System.Text.Json into MyPublicKeyCredentialDescriptor, so the
                    // stored JSON shape must suit both.
                    MyPublicKeyCredentialDescriptor myKey = JsonSerializer.Deserialize<MyPublicKeyCredentialDescriptor>(descriptor);
                    existingKeys.Add(myKey.ConvertToPublicKeyCredentialDescriptor());
                }

                // 3. Create options
                var authenticatorSelection = AuthenticatorSelection.Default;
                // Platform is the default attachment; the query parameter overrides it only when
                // supplied.
                authenticatorSelection.AuthenticatorAttachment = AuthenticatorAttachment.Platform;
                if (authenticator != null) authenticatorSelection.AuthenticatorAttachment = authenticator;
                if (userVerification.HasValue)
                    authenticatorSelection.UserVerification = userVerification.Value;
                if (residentKey.HasValue)
                    authenticatorSelection.ResidentKey = residentKey.Value;

                // Without an attestationType query value, GetValueOrDefault gives the enum's zero
                // value.
                var options = _fido2.RequestNewCredential(new RequestNewCredentialParams { User = dbUser, ExcludeCredentials = existingKeys, AuthenticatorSelection = authenticatorSelection, AttestationPreference = attestationType.GetValueOrDefault(),
                    Extensions = new AuthenticationExtensionsClientInputs()
                    {
                        Extensions = true,
                        UserVerificationMethod = true,
                        CredProps = true,
                    } });

                // 4. Temporarily store options, session/in-memory cache/redis/db
                _pendingCredentials[username] = options;

                // 5. return options to client
                
                return Ok(WithStatusOk(options));
            }
            catch (Exception e)
            {
                // FormatException output goes to the client as errorMessage.
                return Ok(new { status = "error", errorMessage = FormatException(e) });
            }
        }

        /// <summary>
        /// Returns a plain string, "OK" or the exception text, not the JSON status object used by
        /// the options endpoints.
        /// </summary>
        [HttpPut("{username}/credential")]
        public async Task<string> CreateCredentialAsync([FromRoute] string username, [FromBody] AuthenticatorAttestationRawResponse attestationResponse, CancellationToken cancellationToken)
        {
            try
            {
                var ctx = _httpContextAccessor.HttpContext;
                // Read the same way as in GetCredentialOptions and stored with the credential,
                // which ties it to this device for later options requests.
                var deviceGuid = ctx?.Request.Headers["Device-Guid"].ToString();

                // Must normalize exactly as GetCredentialOptions did or the pending options will
                // not be found.
                username = username.Trim().ToLower();
                // The indexer throws KeyNotFoundException when no options were requested for this
                // user; the catch below turns that into the returned message.
                CredentialCreateOptions options = _pendingCredentials[username];


                // 2. Create callback so that lib can verify credential id is unique to this user

                // 3. Verify and make the credentials
                var success = await _fido2.MakeNewCredentialAsync(new MakeNewCredentialParams { AttestationResponse = attestationResponse, OriginalOptions = options, IsCredentialIdUniqueToUserCallback = CredentialIdUniqueToUserAsync }, cancellationToken: cancellationToken);


                // 4. Store the credentials in db
                Usuario? user = (_context.ntrcn_usuarios.FirstOrDefault(u => u.idExterno.Equals(username)));

                // DescriptorId holds the credential id in Base64 and is the column the assertion
                // endpoints match against the client's RawId; UserHandle links the row to the
                // user's id. Transport is always recorded as Internal whatever the attestation
                // reported. The sign count is narrowed to int here and widened back to uint when
                // verifying.
                _context.usuarios_credenciales.Add(
                    new Credencial
                    {
                        AttestationFormat = success.AttestationFormat,
                        Id = success.Id,
                        Descriptor = JsonConvert.SerializeObject(new PublicKeyCredentialDescriptor(PublicKeyCredentialType.PublicKey, success.Id, new AuthenticatorTransport[] { AuthenticatorTransport.Internal })),
                        DescriptorId = Convert.ToBase64String(success.Id),
                        PublicKey = success.PublicKey,
                        UserHandle = user.id,
                        SignCount = (int)success.SignCount,
                        RegDate = DateTime.Now,
                        AaGuid = success.AaGuid.ToString(),
                        DevicePublicKeys = JsonConvert.SerializeObject(new List<byte[]>()),
                        Transports = JsonConvert.SerializeObject(success.Transports),
                        IsBackupEligible = success.IsBackupEligible,
                        IsBackedUp = success.IsBackedUp,
                        AttestationObject = success.AttestationObject,
                        AttestationClientDataJson = success.AttestationClientDataJson,

                        UserId = username,
                        DeviceGuid = deviceGuid
                    }
                );

                // Save happens before removing the pending options, so if verification or saving
                // throws, the options stay available for another attempt.
                _context.SaveChanges();

                // Clears the consumed options so the same ones cannot be used to register again.
                _pendingCredentials.TryRemove(username, out _);

                // 5. return OK to client
                
                return "OK";
            }
            catch (Exception e)
            {
                // Covers a missing pending entry, a failed verification and a failed save alike.
                return FormatException(e);
            }
        }

        /// <summary>
        /// Passed to the library as the uniqueness check during registration; it reports every
        /// credential id as unique.
        /// </summary>
        private static async Task<bool> CredentialIdUniqueToUserAsync(IsCredentialIdUniqueToUserParams args, CancellationToken cancellationToken)
        {
            return true;
        }

        /// <summary>
        /// The second route has no username, so username arrives null or empty and the allow list
        /// stays empty, which leaves the authenticator to offer its own discoverable credentials.
        /// </summary>
        [HttpGet("{username}/assertion-options")]
        [HttpGet("assertion-options")]
        public ActionResult<AssertionOptions> MakeAssertionOptions([FromRoute] string username, [FromQuery] UserVerificationRequirement? userVerification)
        {
            try
            {
                var ctx = _httpContextAccessor.HttpContext;
                var deviceGuid = ctx?.Request.Headers["Device-Guid"].ToString();

                List < PublicKeyCredentialDescriptor > existingKeys = new List<PublicKeyCredentialDescriptor>();

                // An unknown username also leads to an empty allow list instead of an error.
                if (!string.IsNullOrEmpty(username))
                {
                    username = username.Trim().ToLower();
                    Usuario? user =
                        (_context.ntrcn_usuarios.FirstOrDefault(u => u.idExterno.Equals(username)));


                    if (user is not null) {

                        // Same device-scoped query as in GetCredentialOptions, here producing the
                        // credentials the client may sign with.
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
                };


                // User verification defaults to Discouraged when the query parameter is absent.
                var options = _fido2.GetAssertionOptions(new GetAssertionOptionsParams {
                    AllowedCredentials = existingKeys,
                    UserVerification = userVerification.GetValueOrDefault(UserVerificationRequirement.Discouraged),
                    Extensions = exts
                });
                // Each byte becomes a char with the same code, so the key is a one-to-one copy of
                // the challenge; e.g. bytes 65, 66 give "AB". The login and check endpoints
                // rebuild the key the same way from the client data.
                _pendingAssertions[new string(options.Challenge.Select(b => (char)b).ToArray())] = options;

                //3. Respond with client with a challenge and other values.
                return Ok(WithStatusOk(options));
            }
            catch (Exception e)
            {
                return Ok(new { status = "error", errorMessage = FormatException(e) });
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

                // The body is bound as a plain object and re-serialized so that the same JSON can
                // be read twice: once as the WebAuthn assertion and once for the push notification
                // id it may also carry.
                clientResponse = JsonSerializer.Deserialize<AuthenticatorAssertionRawResponse>(raw);
                pushNotificationDeserializada = JsonSerializer.Deserialize<PushNotification>(raw);
                Console.WriteLine($"Push notification: {pushNotificationDeserializada}");


                // 2. POST: Verify that sent data is a proper object
                var clientData = JsonSerializer.Deserialize<AuthenticatorResponse>(clientResponse.Response.ClientDataJson);

                // Client data that cannot be parsed ends the request before any stored challenge
                // is touched.
                if (clientData == null)
                {
                    return BadRequest(new { error = "Error: Could not deserialize client data" });
                }

                // 3.1 POST: Get stored options that we sent to client
                string challengeAsString = new string(clientData.Challenge.Select(b => (char)b).ToArray());
                
                // A challenge that was never issued, or was already used, is rejected here.
                if (!_pendingAssertions.TryGetValue(challengeAsString, out AssertionOptions? options))
                {
                    return BadRequest(new { error = "Error: Challenge not found, please get a new one via GET /{username?}/assertion-options" });
                }
                // Removed before verification, so each challenge can be tried only once; a failed
                // verification still consumes it.
                _pendingAssertions.TryRemove(challengeAsString, out _);

                // Matches the Base64 form saved as DescriptorId at registration.
                string crId = Convert.ToBase64String(clientResponse.RawId);
                Credencial? creds = (_context.usuarios_credenciales.FirstOrDefault(c => c.DescriptorId.Equals(crId)));

                // The user is found through the credential's UserHandle, not through any username
                // in the request.
                Usuario? userDB = (_context.ntrcn_usuarios.FirstOrDefault(u => u.id.Equals(creds.UserHandle)));

                List<byte[]> dpk = Newtonsoft.Json.JsonConvert.DeserializeObject<List<byte[]>>(creds.DevicePublicKeys);

                // 5 POST Make the assertion
                var res = await _fido2.MakeAssertionAsync(new MakeAssertionParams {
                    AssertionResponse = clientResponse,
                    OriginalOptions = options,
                    StoredPublicKey = creds.PublicKey,
                    StoredSignatureCounter = (uint)creds.SignCount,
                    IsUserHandleOwnerOfCredentialIdCallback = UserHandleOwnerOfCredentialIdAsync },
                    cancellationToken: cancellationToken);

                // The stored push notification id is replaced only when the request carried a
                // non-empty one.
                if (!string.IsNullOrEmpty(pushNotificationDeserializada.notificationPush))
                {
                    //nuevo push notificaiton asociado
                    userDB.pushNotificationID = pushNotificationDeserializada.notificationPush;

                    
                }

                //Tomo la fecha de login
                userDB.fechaUltimoLogin = DateTime.Now;
                // User changes are saved in a separate SaveChanges from the counter update below.
                _context.Entry(userDB).State = EntityState.Modified;

                _context.SaveChanges();

                // The counter returned by the library is stored so the next assertion is checked
                // against it.
                creds.SignCount = (int)res.SignCount;
                _context.Entry(creds).State = EntityState.Modified;

                _context.SaveChanges();

                // HMAC-SHA256 key from the JWT:Secret configuration value, UTF-8 encoded.
                var loginKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_configuration["JWT:Secret"]));

                DateTime? expires;

                // 2 * 24 hours, so the token expires 48 hours after login.
                expires = (DateTime.Now.AddHours(2 * 24));

                var tokenClaims = getTokenClaims(userDB);

                var signingCredentials = new SigningCredentials(loginKey, SecurityAlgorithms.HmacSha256);

                // Only claims, signing credentials and expiry are set; no issuer or audience.
                var token = new JwtSecurityToken(
                        claims: tokenClaims,
                        signingCredentials: signingCredentials,
                        expires: expires
                    );

                var tokenString = new JwtSecurityTokenHandler().WriteToken(token);

                //Notificamos a Orquesta

                var req = Endpoints.Classes.KrakenD.NewRequest("resetservervariables/" + userDB.idExterno);
                // Sends a reset request for this user's idExterno before the token is returned; if
                // it throws, the catch below answers BadRequest although the user and counter
                // changes are already saved.
                await Endpoints.Classes.KrakenD.SendKrakenD(this, req, false);

                Console.WriteLine("ORQUESTA: assertion-login " + userDB.idExterno);

                // expira is the token's ValidTo, derived from the expiry set above.
                return Ok(new { token = tokenString, expira = token.ValidTo, ok = true });
            }
            catch (Fido2VerificationException e)
            {
                // Signature, counter or option mismatches reported by the library become 401;
                // other failures become 400 below.
                return Unauthorized(new { error = "Error: " + FormatException(e) });
            }
            catch (Exception e)
            {
                Console.WriteLine("ORQUESTA: assertion-login ERROR");
                return BadRequest(new { error = "Error: " + FormatException(e) });
            }
        }

  
        /// <summary>
        /// Verifies an assertion exactly like assertion-login but only saves the new signature
        /// counter; the user is not updated and no token is issued.
        /// </summary>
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

                // Rebuilt the same way as the key in MakeAssertionOptions.
                string challengeAsString = new string(clientData.Challenge.Select(b => (char)b).ToArray());

                // Shares the pending dictionary with assertion-login, so a challenge used by
                // either endpoint cannot be reused by the other.
                if (!_pendingAssertions.TryGetValue(challengeAsString, out AssertionOptions? options))
                {
                    return BadRequest(new { error = "Error: Challenge not found, please get a new one via GET /{username?}/assertion-options" });
                }
                // The challenge is consumed even if the verification below fails.
                _pendingAssertions.TryRemove(challengeAsString, out _);

                // Looks up the stored credential by the Base64 credential id, as assertion-login
                // does.
                string crId = Convert.ToBase64String(clientResponse.RawId);
                Credencial? creds = (_context.usuarios_credenciales.FirstOrDefault(c => c.DescriptorId.Equals(crId)));
                Usuario? userDB = (_context.ntrcn_usuarios.FirstOrDefault(u => u.id.Equals(creds.UserHandle)));

                List<byte[]> dpk = Newtonsoft.Json.JsonConvert.DeserializeObject<List<byte[]>>(creds.DevicePublicKeys);

                // 5 POST Make the assertion
                var res = await _fido2.MakeAssertionAsync(new MakeAssertionParams {
                    AssertionResponse = clientResponse,
                    OriginalOptions = options,
                    StoredPublicKey = creds.PublicKey,
                    StoredSignatureCounter = (uint)creds.SignCount,
                    IsUserHandleOwnerOfCredentialIdCallback = UserHandleOwnerOfCredentialIdAsync },
                    cancellationToken: cancellationToken);

                // Only the signature counter changes on a successful check.
                creds.SignCount = (int)res.SignCount;
                _context.Entry(creds).State = EntityState.Modified;

                _context.SaveChanges();

                // Success carries only ok=true, with no token.
                return Ok(new { ok = true });
            }
            catch (Fido2VerificationException e)
            {
                // Library verification failures give 401 and any other exception gives 400.
                return Unauthorized(new { error = "Error: " + FormatException(e) });
            }
            catch (Exception e)
            {
                return BadRequest(new { error = "Error: " + FormatException(e) });
            }
        }

        /// <summary>
        /// Passed to the library as the user handle ownership check; it accepts every handle.
        /// </summary>
        private async Task<bool> UserHandleOwnerOfCredentialIdAsync(IsUserHandleOwnerOfCredentialIdParams args, CancellationToken cancellationToken)
        {
            return true;
        }

        /// <summary>
        /// The user's id, name, external id and role each appear under more than one claim name;
        /// Jti is a new GUID on every call.
        /// </summary>
        private static List<Claim> getTokenClaims(Usuario user)
        {
            // For example, a user id of 42 gives "loggedUser-42".
            string cacheToken = $"loggedUser-{user.id.ToString()}";
            return new List<Claim>() {
                new Claim(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString()),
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
