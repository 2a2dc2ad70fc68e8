using System.Net;
using System.Net.Http.Json;
using Xunit;

namespace Endpoints.Tests
{
    [Collection("app")]
    public class AccountTests
    {
        private readonly AppFixture _app;
        public AccountTests(AppFixture app) => _app = app;

        private Task<HttpResponseMessage> Login(string usuario, string password) =>
            _app.Client.PostAsJsonAsync("/api/Account/Login", new { usuario, password, terminos = "S", notificationPush = "push-1" });

        [Fact]
        public async Task Login_with_an_empty_password_asks_for_one()
        {
            var response = await Login("nadie", "");
            Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
            Assert.Equal("Por favor, ingresá una contraseña", await response.Content.ReadAsStringAsync());
        }
    }
}
