/*
 * Acts as a WebAuthn authenticator in software. Register fetches creation options, remembers the
 * relying-party id and answers with a none-format attestation holding a fresh P-256 public key.
 * Assertion then signs fetched assertion options with the same key. Register must run before
 * Assertion, because AuthData hashes the relying-party id that Register stored. Every request goes
 * through Send, which adds the Device-Guid header.
 */
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Formats.Cbor;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Endpoints.Tests
{
    /// <summary>
    /// A software device key, as a phone's authenticator would answer: EC P-256 and "none" attestation.
    /// </summary>
    public class DeviceKey
    {
        public const string Origin = "https://localhost";
        private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        private readonly HttpClient _client;
        private string _rpId;
        /// <summary>
        /// Starts at 0 and is raised before each assertion, so the first assertion reports
        /// signature count 1.
        /// </summary>
        private uint _counter;
        public byte[] CredentialId { get; } = RandomNumberGenerator.GetBytes(32);
        public string DeviceGuid { get; }

        public DeviceKey(HttpClient client, string deviceGuid)
        {
            _client = client;
            DeviceGuid = deviceGuid;
        }

        public async Task<HttpResponseMessage> Send(HttpMethod method, string path, object body = null)
        {
            var request = new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) };
            request.Headers.Add("Device-Guid", DeviceGuid);
            return await _client.SendAsync(request);
        }

        public async Task<JsonElement> Get(string path) =>
            await (await Send(HttpMethod.Get, path)).Content.ReadFromJsonAsync<JsonElement>();

        /// <summary>Asks for creation options and answers them with a new key: PUT /api/Fido2/{user}/credential.</summary>
        public async Task<HttpResponseMessage> Register(string username)
        {
            var options = await Get($"/api/Fido2/{username}/credential-options");
            _rpId = options.GetProperty("rp").GetProperty("id").GetString();
            var p = _key.ExportParameters(false);
            var cose = new CborWriter(CborConformanceMode.Lax);
            // COSE_Key map: kty 2 (EC2), alg -7 (ES256), crv 1 (P-256), then the x and y
            // coordinates.
            cose.WriteStartMap(5);
            cose.WriteInt32(1); cose.WriteInt32(2);
            cose.WriteInt32(3); cose.WriteInt32(-7);
            cose.WriteInt32(-1); cose.WriteInt32(1);
            cose.WriteInt32(-2); cose.WriteByteString(p.Q.X);
            cose.WriteInt32(-3); cose.WriteByteString(p.Q.Y);
            cose.WriteEndMap();
            var idLength = new byte[2];
            BinaryPrimitives.WriteUInt16BigEndian(idLength, (ushort)CredentialId.Length);
            // Flags 0x45 set user present, user verified and attested data included. After them
            // come a 16-byte zero AAGUID, the 2-byte big-endian id length (32 gives 00 20), the id
            // and the COSE key.
            var authData = AuthData(0x45).Concat(new byte[16]).Concat(idLength).Concat(CredentialId).Concat(cose.Encode()).ToArray();
            var attestation = new CborWriter(CborConformanceMode.Lax);
            attestation.WriteStartMap(3);
            attestation.WriteTextString("fmt"); attestation.WriteTextString("none");
            attestation.WriteTextString("attStmt"); attestation.WriteStartMap(0); attestation.WriteEndMap();
            attestation.WriteTextString("authData"); attestation.WriteByteString(authData);
            attestation.WriteEndMap();
            return await Send(HttpMethod.Put, $"/api/Fido2/{username}/credential", new
            {
                id = B64(CredentialId), rawId = B64(CredentialId), type = "public-key", clientExtensionResults = new { },
                response = new
                {
                    attestationObject = B64(attestation.Encode()),
                    clientDataJSON = B64(ClientData("webauthn.create", options)),
                    transports = new[] { "internal" }
                }
            });
        }

        /// <summary>Signs the challenge of assertion options that were fetched (or, tampered, signs something else).</summary>
        public object Assertion(JsonElement options, string userHandle, bool tampered = false)
        {
            // Flags 0x05 mean user present and verified, with no attested credential data.
            var authData = AuthData(0x05, ++_counter);
            var clientData = ClientData("webauthn.get", options);
            // WebAuthn verifies a signature over authData followed by the SHA-256 of
            // clientDataJSON. The tampered case signs other bytes, which gives a well-formed
            // signature that cannot verify.
            var signed = tampered ? Encoding.UTF8.GetBytes("otra cosa") : authData.Concat(SHA256.HashData(clientData)).ToArray();
            return new Dictionary<string, object>
            {
                ["id"] = B64(CredentialId), ["rawId"] = B64(CredentialId), ["type"] = "public-key", ["clientExtensionResults"] = new { },
                ["response"] = new
                {
                    authenticatorData = B64(authData),
                    signature = B64(_key.SignData(signed, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)),
                    clientDataJSON = B64(clientData),
                    userHandle = B64(Encoding.UTF8.GetBytes(userHandle))
                }
            };
        }

        private byte[] AuthData(byte flags, uint counter = 0)
        {
            var count = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(count, counter);
            // 37 bytes: the SHA-256 of the relying-party id, one flag byte and a 4-byte big-endian
            // counter.
            return SHA256.HashData(Encoding.UTF8.GetBytes(_rpId)).Append(flags).Concat(count).ToArray();
        }

        /// <summary>
        /// Serialized in declaration order. The challenge is echoed as fetched and the origin is
        /// fixed, so the server's configured Fido2 origins have to accept it.
        /// </summary>
        private static byte[] ClientData(string type, JsonElement options) => JsonSerializer.SerializeToUtf8Bytes(new
        {
            type, challenge = options.GetProperty("challenge").GetString(), origin = Origin, crossOrigin = false
        });

        /// <summary>
        /// Unpadded base64url, the encoding that WebAuthn JSON uses for binary fields.
        /// </summary>
        private static string B64(byte[] bytes) => Base64Url.EncodeToString(bytes);
    }
}
