/*
 * Tests the proxy at ia/chat/completions. It takes an OpenAI-style chat body, converts it for the
 * AI middleware, sends it to the stub server and turns the middleware reply back into a
 * chat.completion. Other tests cover the HTTP errors the proxy gives for a missing school key,
 * malformed JSON and a refusal from the provider. The last two tests call the routing and
 * conversion helpers directly, without HTTP.
 */
using System;
using System.Net;
using System.Net.Http;
using ContabilidadeDAL.AssistenteIA.Middleware;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

public class IaTestes
{
    /// <summary>
    /// One system message and one user message; the conversion tests expect the system text to be
    /// moved out of the message list.
    /// </summary>
    private const string Conversa = "{\"model\":\"voz\",\"messages\":[{\"role\":\"system\",\"content\":\"Sê breve.\"},{\"role\":\"user\",\"content\":\"Olá\"}]}";

    private static HttpResponseMessage Chat(string corpo)
    {
        return Api.Pedido(HttpMethod.Post, "ia/chat/completions", corpo, Api.Token);
    }

    [Fact]
    public void ConversaPeloMiddleware()
    {
        var resposta = Api.Ler(Chat(Conversa));
        Assert.Equal("chat.completion", (string)resposta["object"]);
        Assert.Equal("voz", (string)resposta["model"]);
        Assert.Equal("Recebi: Olá", (string)resposta["choices"][0]["message"]["content"]);
    }

    [Fact]
    public void SemChaveDaEscolaNaoEstaConfigurado()
    {
        // The key is saved and put back in finally, because Definir changes the configuration that
        // every test shares.
        string chave = System.Configuration.ConfigurationManager.AppSettings["AIMiddleware:ChaveEscola"];
        Api.Definir("AIMiddleware:ChaveEscola", "");
        try
        {
            var resposta = Chat(Conversa);
            Assert.Equal(HttpStatusCode.ServiceUnavailable, resposta.StatusCode);
            Assert.Contains("não está configurado", resposta.Content.ReadAsStringAsync().Result);
        }
        finally
        {
            Api.Definir("AIMiddleware:ChaveEscola", chave);
        }
    }

    [Fact]
    public void JsonInvalidoDa400()
    {
        var resposta = Chat("{nada");
        Assert.Equal(HttpStatusCode.BadRequest, resposta.StatusCode);
        Assert.Contains("não é JSON válido", resposta.Content.ReadAsStringAsync().Result);
    }

    [Fact]
    public void RecusaDoFornecedorDa502()
    {
        // A second stub on port 5156 expects the key "outra-escola", which differs from the
        // configured key, so it refuses the call. The using block stops the stub when the test
        // ends.
        using (Stubs.ServidorIA.Iniciar(5156, "outra-escola"))
        {
            Api.Definir("AIMiddleware:Url", "http://127.0.0.1:5156/v1/messages");
            try
            {
                Assert.Equal(HttpStatusCode.BadGateway, Chat(Conversa).StatusCode);
            }
            finally
            {
                // Sets the URL back to the main stub on 5155 even when the assert fails.
                Api.Definir("AIMiddleware:Url", "http://127.0.0.1:5155/v1/messages");
            }
        }
    }

    [Fact]
    public void RegrasDeEncaminhamento()
    {
        Assert.Null(EncaminhamentoIA.Destino(c => null, "sub"));
        Assert.Equal(400, EncaminhamentoIA.EstadoParaCliente(400));
        // A 400 from upstream is passed through to the client, but 429 is reported as 502.
        Assert.Equal(502, EncaminhamentoIA.EstadoParaCliente(429));
        // The excerpt keeps the first 3 characters and adds an ellipsis.
        Assert.Equal("abc…", EncaminhamentoIA.ExcertoErro("abcdef", 3));
    }

    [Fact]
    public void ConversoesDoMiddleware()
    {
        var pedido = JObject.Parse(ConversaoMiddlewareIA.PedidoParaMiddleware(Conversa, "modelo-local"));
        Assert.Equal("Sê breve.", (string)pedido["system"]);
        Assert.Equal("modelo-local", (string)pedido["model"]);
        // Only the user message is left in messages once the system message has moved to the
        // top-level system field.
        Assert.Single((JArray)pedido["messages"]);
        Assert.Throws<JsonReaderException>(() => ConversaoMiddlewareIA.PedidoParaMiddleware("{nada", null));
        // Unlike the conversion above, reading the model from malformed JSON gives null rather
        // than throwing.
        Assert.Null(ConversaoMiddlewareIA.ModeloDoPedido("{nada"));
        var resposta = JObject.Parse(ConversaoMiddlewareIA.RespostaParaOpenAI(
            "{\"id\":\"m1\",\"content\":[{\"type\":\"text\",\"text\":\"Oi\"}],\"stop_reason\":\"max_tokens\",\"usage\":{\"input_tokens\":2,\"output_tokens\":3}}", "voz"));
        Assert.Equal("Oi", (string)resposta["choices"][0]["message"]["content"]);
        // A stop_reason of max_tokens becomes finish_reason "length", and total_tokens is 2 + 3 =
        // 5.
        Assert.Equal("length", (string)resposta["choices"][0]["finish_reason"]);
        Assert.Equal(5, (int)resposta["usage"]["total_tokens"]);
    }
}
