/*
 * Tests FIDO2 registration and assertion end to end, with DeviceKey acting as the phone.
 * Registered prepares a user and an enrolled key. Each test then fetches options, lets the key
 * answer them, and checks both the HTTP result and what reached the database. Every test uses its
 * own user name, because the database is shared across the collection.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace Endpoints.Tests
{
    [Collection("app")]
    public class Fido2Tests
    {
        private readonly AppFixture _app;
        public Fido2Tests(AppFixture app) => _app = app;

        private async Task<DeviceKey> Registered(string username, string deviceGuid = "dev-1")
        {
            _app.AddUser(username, "clave");
            var key = new DeviceKey(_app.Client, deviceGuid);
            // On success, registration answers the plain text OK.
            Assert.Equal("OK", await (await key.Register(username)).Content.ReadAsStringAsync());
            return key;
        }

        [Fact]
        public async Task Registration_stores_the_device_key_and_Login_then_says_registrado()
        {
            var user = _app.AddUser("fido.reg", "clave");
            var key = new DeviceKey(_app.Client, "dev-reg");

            // Spaces and capitals in the route name are expected to resolve to the stored user
            // fido.reg.
            var response = await key.Register(" Fido.Reg ");

            Assert.Equal("OK", await response.Content.ReadAsStringAsync());
            // The credential row points to the user through UserHandle, which holds the numeric
            // user id; UserId holds the user name.
            var stored = _app.Db(db => db.usuarios_credenciales.Single(c => c.UserHandle == user.id));
            Assert.Equal(key.CredentialId, stored.Id);
            // DescriptorId uses standard base64, unlike the base64url used by the browser-facing
            // JSON.
            Assert.Equal(Convert.ToBase64String(key.CredentialId), stored.DescriptorId);
            Assert.Contains(stored.DescriptorId, stored.Descriptor);
            Assert.Equal("fido.reg", stored.UserId);
            Assert.Equal("dev-reg", stored.DeviceGuid);
            Assert.NotEmpty(stored.PublicKey);

            // Asking again from the same device lists the key in excludeCredentials, so it is not
            // enrolled twice. Another Device-Guid gets an empty list.
            var again = await key.Get("/api/Fido2/fido.reg/credential-options");
            Assert.Equal("ok", again.GetProperty("status").GetString());
            Assert.Equal(System.Buffers.Text.Base64Url.EncodeToString(key.CredentialId), again.GetProperty("excludeCredentials")[0].GetProperty("id").GetString());
            var otherDevice = await new DeviceKey(_app.Client, "dev-otro").Get("/api/Fido2/fido.reg/credential-options");
            Assert.Equal(0, otherDevice.GetProperty("excludeCredentials").GetArrayLength());

            // Sent through the key so the Device-Guid header goes along; with that header, login
            // reports the device as registered.
            var login = await key.Send(HttpMethod.Post, "/api/Account/Login", new { usuario = "fido.reg", password = "clave", terminos = "S" });
            Assert.True((await login.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("registrado").GetBoolean());
        }

        [Fact]
        public async Task Credential_options_for_an_unknown_user_answer_an_error()
        {
            var options = await new DeviceKey(_app.Client, "dev-1").Get("/api/Fido2/nadie.sabe/credential-options");

            Assert.Equal("error", options.GetProperty("status").GetString());
            Assert.Equal("Usuario inexistente", options.GetProperty("errorMessage").GetString());
        }

        [Fact]
        public async Task Assertion_login_answers_a_token_stamps_the_user_and_counts_up()
        {
            var key = await Registered("fido.login");
            // With a user name in the route, allowCredentials lists that user's single key.
            var options = await key.Get("/api/Fido2/fido.login/assertion-options");
            Assert.Equal("ok", options.GetProperty("status").GetString());
            Assert.Equal(1, options.GetProperty("allowCredentials").GetArrayLength());
            // Assertion returns a dictionary so the extra notificationPush field can be added
            // beside the WebAuthn fields.
            var assertion = (Dictionary<string, object>)key.Assertion(options, "fido.login");
            assertion["notificationPush"] = "push-fido";

            var response = await key.Send(HttpMethod.Post, "/api/Fido2/assertion-login", assertion);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var body = await response.Content.ReadFromJsonAsync<JsonElement>();
            Assert.True(body.GetProperty("ok").GetBoolean());
            Assert.False(string.IsNullOrEmpty(body.GetProperty("token").GetString()));
            Assert.True(body.TryGetProperty("expira", out _));
            var user = _app.Db(db => db.ntrcn_usuarios.Single(u => u.idExterno == "fido.login"));
            Assert.Equal("push-fido", user.pushNotificationID);
            Assert.NotNull(user.fechaUltimoLogin);
            // One successful assertion leaves the stored count at 1, matching the counter the key
            // sent.
            Assert.Equal(1, _app.Db(db => db.usuarios_credenciales.Single(c => c.UserId == "fido.login").SignCount));
            Assert.Contains("resetservervariables/fido.login", _app.StandInLog());

            // The identical assertion sent a second time is refused with 400.
            var replay = await key.Send(HttpMethod.Post, "/api/Fido2/assertion-login", assertion);
            Assert.Equal(HttpStatusCode.BadRequest, replay.StatusCode);
        }

        [Fact]
        public async Task Assertion_login_without_a_username_and_with_a_bad_signature()
        {
            var key = await Registered("fido.anon");
            // Without a user name the options list no credentials, so the server has to find the
            // user through the userHandle in the assertion.
            var options = await key.Get("/api/Fido2/assertion-options");
            Assert.Equal(0, options.GetProperty("allowCredentials").GetArrayLength());

            var good = await key.Send(HttpMethod.Post, "/api/Fido2/assertion-login", key.Assertion(options, "fido.anon"));
            Assert.Equal(HttpStatusCode.OK, good.StatusCode);

            // Fresh options are fetched, so the signature is the only thing that differs from a
            // good assertion.
            var tampered = (Dictionary<string, object>)key.Assertion(await key.Get("/api/Fido2/assertion-options"), "fido.anon", tampered: true);
            tampered["notificationPush"] = "push-malo";
            var bad = await key.Send(HttpMethod.Post, "/api/Fido2/assertion-login", tampered);
            Assert.Equal(HttpStatusCode.Unauthorized, bad.StatusCode);
            Assert.StartsWith("Error: ", (await bad.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
            // A failed assertion must not store the push token it carried.
            Assert.Null(_app.Db(db => db.ntrcn_usuarios.Single(u => u.idExterno == "fido.anon")).pushNotificationID);
        }

        [Fact]
        public async Task Assertion_check_accepts_a_good_signature_and_refuses_a_bad_one()
        {
            var key = await Registered("fido.check");

            // assertion-check takes the same payload as assertion-login, but here only its ok
            // answer and status are checked.
            var good = await key.Send(HttpMethod.Post, "/api/Fido2/assertion-check",
                key.Assertion(await key.Get("/api/Fido2/fido.check/assertion-options"), "fido.check"));
            Assert.Equal(HttpStatusCode.OK, good.StatusCode);
            Assert.True((await good.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("ok").GetBoolean());

            var bad = await key.Send(HttpMethod.Post, "/api/Fido2/assertion-check",
                key.Assertion(await key.Get("/api/Fido2/fido.check/assertion-options"), "fido.check", tampered: true));
            Assert.Equal(HttpStatusCode.Unauthorized, bad.StatusCode);
            Assert.Contains("error", await bad.Content.ReadAsStringAsync());
        }
    }
}
