/*
 * Tests the account endpoints through the shared AppFixture: password login, token renewal, and
 * the redirect that puts a token into a caller-supplied URL. It also tests two helpers that build
 * outgoing requests. Each test creates its own user with a distinct name, because the database and
 * the stubs process outlive every test in the collection. Tokens are read back with Claim, and the
 * gateway calls the back end made are looked up in the stubs process log.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Endpoints.Classes;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace Endpoints.Tests
{
    [Collection("app")]
    public class AccountTests
    {
        private readonly AppFixture _app;
        public AccountTests(AppFixture app) => _app = app;

        /// <summary>
        /// Always sends terminos "S" and push token "push-1", so a successful login should store
        /// push-1 on the user.
        /// </summary>
        private Task<HttpResponseMessage> Login(string usuario, string password) =>
            _app.Client.PostAsJsonAsync("/api/Account/Login", new { usuario, password, terminos = "S", notificationPush = "push-1" });

        /// <summary>
        /// ReadJwtToken parses the token without checking its signature. First throws when the
        /// claim is absent, which fails the test.
        /// </summary>
        private static string Claim(string jwt, string type) =>
            new JwtSecurityTokenHandler().ReadJwtToken(jwt).Claims.First(c => c.Type == type).Value;

        [Fact]
        public async Task Login_answers_a_token_stamps_the_user_and_tells_KrakenD()
        {
            var user = _app.AddUser("ana.login", "clave");

            // The name has surrounding spaces and capitals, yet the test expects it to resolve to
            // ana.login both in the token and in the gateway call.
            var response = await Login("  Ana.Login ", "clave");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var body = await response.Content.ReadFromJsonAsync<JsonElement>();
            Assert.Equal(user.id.ToString(), Claim(body.GetProperty("token").GetString(), "id"));
            // The user has no stored device credential, and this request carries no Device-Guid
            // header.
            Assert.False(body.GetProperty("registrado").GetBoolean());
            var stored = _app.Db(db => db.ntrcn_usuarios.Single(u => u.id == user.id));
            Assert.NotNull(stored.fechaUltimoLogin);
            Assert.Equal("push-1", stored.pushNotificationID);
            // The stubs process prints each resetservervariables call, so this shows the back end
            // told the gateway the normalized name.
            Assert.Contains("resetservervariables/ana.login", _app.StandInLog());
        }

        [Fact]
        public async Task Login_refuses_an_empty_or_wrong_password()
        {
            _app.AddUser("ana.mal", "clave");

            var empty = await Login("ana.mal", "");
            Assert.Equal(HttpStatusCode.Unauthorized, empty.StatusCode);
            Assert.Equal("Por favor, ingresá una contraseña", await empty.Content.ReadAsStringAsync());

            var wrong = await Login("ana.mal", "otra");
            Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
            Assert.Equal("Usuario o contraseña incorrectos", await wrong.Content.ReadAsStringAsync());

            // Passwords are compared with case: CLAVE does not match clave.
            var otherCase = await Login("ana.mal", "CLAVE");
            Assert.Equal(HttpStatusCode.Unauthorized, otherCase.StatusCode);
            Assert.Equal("Usuario o contraseña incorrectos", await otherCase.Content.ReadAsStringAsync());

            // A user whose stored token is null and who sends no password field at all gets the
            // empty-password message, not the wrong-password one.
            _app.AddUser("ana.sinclave", null);
            var missing = await _app.Client.PostAsJsonAsync("/api/Account/Login", new { usuario = "ana.sinclave", terminos = "S" });
            Assert.Equal(HttpStatusCode.Unauthorized, missing.StatusCode);
            Assert.Equal("Por favor, ingresá una contraseña", await missing.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task ReLogin_renews_the_token_of_the_bearer_and_needs_one()
        {
            var user = _app.AddUser("ana.relogin", "clave");
            var login = await (await Login("ana.relogin", "clave")).Content.ReadFromJsonAsync<JsonElement>();

            var request = new HttpRequestMessage(HttpMethod.Post, "/api/Account/ReLogin");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", login.GetProperty("token").GetString());
            var response = await _app.Client.SendAsync(request);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var body = await response.Content.ReadFromJsonAsync<JsonElement>();
            // The renewed token must differ from the one presented, yet still carry the same user
            // id.
            Assert.NotEqual(login.GetProperty("token").GetString(), body.GetProperty("token").GetString());
            Assert.Equal(user.id.ToString(), Claim(body.GetProperty("token").GetString(), "id"));
            Assert.True(body.TryGetProperty("expiration", out _));

            // Without a bearer token this endpoint answers 400 rather than 401.
            var anonymous = await _app.Client.PostAsync("/api/Account/ReLogin", null);
            Assert.Equal(HttpStatusCode.BadRequest, anonymous.StatusCode);
        }

        [Fact]
        public async Task RedirectOrquesta_puts_a_token_for_the_user_in_the_url_and_tells_KrakenD()
        {
            var caller = _app.AddUser("ana.orquesta", "clave");
            var target = _app.AddUser("ana.destino", "clave");
            var login = await (await Login("ana.orquesta", "clave")).Content.ReadFromJsonAsync<JsonElement>();
            // Auto-redirect is off, so the 302 and its Location header can be inspected instead of
            // followed to an unreachable host.
            var client = _app.Factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
            // The doubled braces leave a literal {_jwt} in the URL. The endpoint is expected to
            // replace it with a token for the user named by the id parameter.
            var url = Uri.EscapeDataString($"https://orquesta.test/app?jwt={{_jwt}}&id={target.id}");
            var request = new HttpRequestMessage(HttpMethod.Get, "/api/Account/RedirectOrquesta?url=" + url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", login.GetProperty("token").GetString());

            var anonymous = await client.GetAsync("/api/Account/RedirectOrquesta?url=" + url);
            Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
            Assert.Null(anonymous.Headers.Location);

            var response = await client.SendAsync(request);

            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            var location = response.Headers.Location.ToString();
            Assert.StartsWith("https://orquesta.test/app?jwt=", location);
            Assert.EndsWith($"&id={target.id}", location);
            var jwt = location.Substring(30, location.LastIndexOf('&') - 30);
            Assert.Equal(target.id.ToString(), Claim(jwt, "id"));
            // The gateway call is keyed by the target (loggedUser-{target id}), while its Claims
            // header carries the caller's id, taken from the caller's own token.
            Assert.Contains($"resetservervariables/loggedUser-{target.id} Claims: {{\"id\":{caller.id}}}", _app.StandInLog());
        }

        [Fact]
        public void HIS_login_body_and_KrakenD_claims_keep_quotes_and_padding()
        {
            // A name and a password containing quotes and a backslash must survive a JSON round
            // trip, so GetBodyAuth has to escape them.
            var body = JsonDocument.Parse(HISCalls.GetBodyAuth(new Models.Login { usuario = "o\"brien", password = "a\\b\"" })).RootElement;
            Assert.Equal(("o\"brien", "a\\b\""), (body.GetProperty("user").GetString(), body.GetProperty("pass").GetString()));

            // The same payload segment with and without trailing = padding; both must give the
            // same Claims header.
            foreach (var payload in new[] { "eyJpZCI6MX0", "eyJpZCI6MX0=" })
            {
                var request = new HttpRequestMessage();
                // AddHeaders takes the middle segment of the incoming Bearer token and sends it,
                // decoded, as the Claims header.
                KrakenD.AddHeaders(request, new HeaderDictionary { ["Authorization"] = $"Bearer h.{payload}.s" });
                Assert.Equal("{\"id\":1}", request.Headers.GetValues("Claims").Single());
            }
        }
    }
}
