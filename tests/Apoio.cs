/*
 * Builds one in-process copy of the accessibility Web API for every test, starts a stub AI server,
 * and logs in once so that the tests share a bearer token. Tests go through Pedido, which adds the
 * token, the year header and the JSON body, and then through Ler, which fails on any non-2xx
 * status. Most routes return 2xx even when the operation is refused, so Valor and Falha check the
 * sucesso/mensagem/valor envelope instead. Definir changes settings on the shared configuration
 * while tests run, which is why parallel test runs are disabled.
 */
using System;
using System.Configuration;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Web.Http;
using System.Web.Security;
using CybeLio.WebApi.Acessibilidade;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A API em memória, como ConfigAcessibilidade.Register a junta, com uma sessão do utilizador da semente.</summary>
public static class Api
{
    public static readonly HttpClient Cliente;
    public static readonly string Token;

    private static readonly Configuration Configuracao;

    static Api()
    {
        // O Mono guarda a configuração dos testes (a do Web.config) em ConfigurationManager.configSystem; o System.Web
        // troca-a pela da Web, que fora do ASP.NET não a lê. Os testes dão ao Roles o seu roleManager e repõem-na.
        FieldInfo campo = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
        // Reading a section first loads the configuration system, so the field read next holds the
        // loaded test configuration.
        ConfigurationManager.GetSection("appSettings");
        object sistema = campo.GetValue(null);
        Configuracao = (Configuration)sistema.GetType().GetField("cfg", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(sistema);
        typeof(Roles).GetField("config", BindingFlags.NonPublic | BindingFlags.Static)
            .SetValue(null, ConfigurationManager.GetSection("system.web/roleManager"));
        // Puts back the system saved above after the roleManager section is read, undoing the swap
        // described in the comment above.
        campo.SetValue(null, sistema);

        // Points the API at the stub started next, before ConfigAcessibilidade.Register runs.
        Definir("AIMiddleware:Url", "http://127.0.0.1:5155/v1/messages");
        Stubs.ServidorIA.Iniciar(5155, ConfigurationManager.AppSettings["AIMiddleware:ChaveEscola"]);
        var config = new HttpConfiguration();
        ConfigAcessibilidade.Register(config);
        // HttpServer acts as the client's handler, so requests run the whole Web API pipeline in
        // memory with no socket.
        Cliente = new HttpClient(new HttpServer(config)) { BaseAddress = new Uri("http://localhost/acessibilidade/") };
        // Logs in as the seeded user; each test that calls Enviar or Obter reuses this token.
        Token = (string)Enviar("sessao/entrar", new { utilizador = "tesoureiro", senha = "senha" })["valor"]["token"];
    }

    public static void Definir(string chave, string valor)
    {
        // The key must already exist in appSettings: for a missing key the indexer gives null and
        // this line throws. The change is shared by every test until it is set back.
        Configuracao.AppSettings.Settings[chave].Value = valor;
    }

    public static HttpResponseMessage Pedido(HttpMethod metodo, string caminho, object corpo = null, string token = null, string ano = null)
    {
        var pedido = new HttpRequestMessage(metodo, caminho);
        if (token != null) pedido.Headers.Add("Authorization", "Bearer " + token);
        if (ano != null) pedido.Headers.Add("X-Ano", ano);
        if (corpo != null)
            pedido.Content = new StringContent(corpo as string ?? JsonConvert.SerializeObject(corpo), Encoding.UTF8, "application/json");
        return Cliente.SendAsync(pedido).Result;
    }

    public static JObject Ler(HttpResponseMessage resposta)
    {
        // Only the HTTP status is checked here; the failure message carries the status and the
        // response body.
        Assert.True(resposta.IsSuccessStatusCode, resposta.StatusCode + " " + resposta.Content.ReadAsStringAsync().Result);
        return JObject.Parse(resposta.Content.ReadAsStringAsync().Result);
    }

    public static JObject Enviar(string caminho, object corpo)
    {
        return Ler(Pedido(HttpMethod.Post, caminho, corpo, Token));
    }

    public static JObject Obter(string caminho)
    {
        return Ler(Pedido(HttpMethod.Get, caminho, null, Token));
    }

    public static string Chave()
    {
        return Guid.NewGuid().ToString();
    }

    /// <summary>O valor de um resultado com sucesso, ou a mensagem da falha no assert.</summary>
    public static JToken Valor(JObject resultado)
    {
        Assert.True((bool)resultado["sucesso"], (string)resultado["mensagem"]);
        return resultado["valor"];
    }

    public static void Falha(JObject resultado, string mensagem)
    {
        Assert.False((bool)resultado["sucesso"]);
        Assert.Equal(mensagem, (string)resultado["mensagem"]);
    }
}

/// <summary>
/// A controller with a route that always throws, so tests can see how unhandled exceptions are
/// turned into responses.
/// </summary>
public class ErroTesteController : BaseVozController
{
    [HttpGet]
    [Route("acessibilidade/teste/erro")]
    public IHttpActionResult Erro()
    {
        throw new InvalidOperationException("falha de teste");
    }
}
