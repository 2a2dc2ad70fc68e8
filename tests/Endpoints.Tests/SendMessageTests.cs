/*
 * Calls SendMessage.enviarMensaje directly, once against the stubs messaging endpoint, which
 * echoes the sent body with an added id, and once against a closed port.
 */
using System.Dynamic;
using Endpoints.Classes;
using Xunit;

namespace Endpoints.Tests
{
    [Collection("app")]
    public class SendMessageTests
    {
        [Fact]
        public async Task EnviarMensaje_answers_the_stored_message_or_null_when_nothing_listens()
        {
            // The quote and newline check that the body is escaped. Because the stubs process only
            // adds id, the other fields come from the body SendMessage builds.
            var answer = (IDictionary<string, object>)await new SendMessage()
                .enviarMensaje(AppFixture.StandIn, 1, 2, "Dieta \"nueva\"", "Revisá la indicación\nde hoy");

            Assert.Equal("Dieta \"nueva\"", answer["titulo"]);
            Assert.Equal("Revisá la indicación\nde hoy", answer["mensaje"]);
            Assert.Equal(2L, answer["idUsuarioDestino"]);
            Assert.Equal("ENVIADO", answer["estadoMensaje"]);
            Assert.True(answer.ContainsKey("id"));

            // Nothing listens on loopback port 9, so the connection fails and the method answers
            // null.
            Assert.Null(await new SendMessage().enviarMensaje("http://127.0.0.1:9", 1, 2, "t", "m"));
        }
    }
}
