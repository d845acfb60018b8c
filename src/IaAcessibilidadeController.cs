/*
 * Relays an assistant chat completion request from the client to an AI provider, adding the
 * provider key on the server side. It first tries to get a key for this user from the middleware
 * settings. Then it asks the routing helper for a destination with URL, header name and key. When
 * the destination is the middleware, the request body is converted before sending, and a
 * successful reply is converted back into the OpenAI response shape. A provider status mapped to
 * 502, timeouts and network failures each become a JSON failure envelope with its own status code;
 * other replies pass through with their mapped status.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using ContabilidadeDAL.Acessibilidade;
using ContabilidadeDAL.AssistenteIA.Middleware;
using Newtonsoft.Json;

namespace CybeLio.WebApi.Acessibilidade
{
    /// <summary>
    /// Encaminha o chat do assistente até ao fornecedor de IA. O cliente nunca pode guardar a chave
    /// de um modelo, nem falar diretamente com OpenAI, Anthropic ou outro fornecedor.
    /// </summary>
    [RoutePrefix("acessibilidade/ia")]
    public class IaAcessibilidadeController : BaseVozController
    {
        /// <summary>
        /// Partilhado entre pedidos. O HttpClient foi pensado para isso: criar um por pedido pode
        /// exaurir os sockets disponíveis.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(40)
        };

        [HttpPost]
        [Route("chat/completions")]
        public async Task<HttpResponseMessage> Chat()
        {
            // Settings come from appSettings. A missing key yields null through this delegate,
            // which both the middleware reader and the routing helper receive.
            Func<string, string> configuracao = chave => ConfigurationManager.AppSettings[chave];

            // O middleware é a via preferida quando a instalação o define.
            string chaveMiddleware = null;
            try
            {
                var config = ConfiguracaoMiddleware.Ler(configuracao);
                var credenciais = CredenciaisMiddleware.DaInstalacao(config);
                // Without a school key, chaveMiddleware stays null, and that null is what
                // EncaminhamentoIA.Destino receives below.
                if (credenciais.TemChaveEscola())
                {
                    // The sub-key is requested by user id. An empty one is a refusal for this
                    // user, answered with 503 without trying another route.
                    chaveMiddleware = credenciais.ObterSubChave(Contexto.IdUtilizador);
                    if (string.IsNullOrWhiteSpace(chaveMiddleware))
                    {
                        return Request.CreateResponse(HttpStatusCode.ServiceUnavailable,
                            ResultadoOperacao<object>.Falha("O serviço de IA não está disponível para este utilizador."));
                    }
                }
            }
            catch (Exception ex)
            {
                // Não obter a chave é indisponibilidade do serviço. Não cair no fornecedor direto
                // só para satisfazer o pedido.
                Trace.TraceWarning("IaAcessibilidade: falhou a chave do AI Middleware ({0}).", ex.Message);
                // Any exception raised while reading the settings or obtaining the key ends here,
                // including one thrown while reading Contexto.
                return Request.CreateResponse(HttpStatusCode.ServiceUnavailable,
                    ResultadoOperacao<object>.Falha("Não consegui obter a chave do serviço de IA. Tente novamente."));
            }

            DestinoIA destino = EncaminhamentoIA.Destino(configuracao, chaveMiddleware);
            // A null destination means that no route is configured for this installation.
            if (destino == null)
            {
                return Request.CreateResponse(HttpStatusCode.ServiceUnavailable,
                    ResultadoOperacao<object>.Falha("O serviço de IA não está configurado nesta Contabilidade."));
            }

            // The body is read once as text, before any conversion, so the model name is taken
            // from the client's own request.
            string corpo = await Request.Content.ReadAsStringAsync();

            // O modelo vai dentro do pedido e volta na resposta traduzida.
            string modelo = ConversaoMiddlewareIA.ModeloDoPedido(corpo);

            // Only middleware destinations need their body translated; other destinations receive
            // the client's body unchanged.
            if (destino.Middleware)
            {
                try
                {
                    // Invalid JSON is caught only on this path. Direct destinations forward the
                    // body as it is and leave any rejection to the provider.
                    corpo = ConversaoMiddlewareIA.PedidoParaMiddleware(corpo, destino.ModelId);
                }
                catch (JsonException)
                {
                    return Request.CreateResponse(HttpStatusCode.BadRequest,
                        ResultadoOperacao<object>.Falha("O pedido de IA não é JSON válido."));
                }
            }

            try
            {
                using (HttpRequestMessage pedido = new HttpRequestMessage(HttpMethod.Post, destino.Url))
                {
                    // The header name comes from the destination, so each provider can expect its
                    // key under a different header.
                    pedido.Headers.Add(destino.NomeCabecalho, destino.Chave);
                    pedido.Content = new StringContent(corpo, Encoding.UTF8, "application/json");

                    // The shared client applies its 40-second timeout. On .NET Framework an
                    // expired timeout surfaces as the TaskCanceledException caught below.
                    using (HttpResponseMessage resposta = await Http.SendAsync(pedido))
                    {
                        string conteudo = await resposta.Content.ReadAsStringAsync();
                        int estado = (int)resposta.StatusCode;
                        // The provider's status is mapped first, and every later decision uses the
                        // mapped value; only 502 takes the logged, generic failure branch.
                        int estadoEnviado = EncaminhamentoIA.EstadoParaCliente(estado);

                        if (estadoEnviado == 502)
                        {
                            // Temos de traduzir o erro do fornecedor para o cliente entender, mas
                            // precisamos de o ver. Fica o estado e um pedaço do corpo. Sem isto um
                            // 401 e um 429 são o mesmo 502 invisível.
                            Trace.TraceWarning("IaAcessibilidade: o fornecedor de IA respondeu {0}: {1}",
                                estado, EncaminhamentoIA.ExcertoErro(conteudo, 500));

                            return Request.CreateResponse(HttpStatusCode.BadGateway,
                                ResultadoOperacao<object>.Falha("O serviço de IA recusou o pedido. Tente novamente ou contacte o apoio."));
                        }

                        // Only successful middleware replies are translated. Middleware failures
                        // that were not mapped to 502 fall through and are passed on untranslated.
                        if (destino.Middleware && resposta.IsSuccessStatusCode)
                        {
                            // O AI Middleware fala na forma de resposta do Anthropic, que não é a
                            // do OpenAI. Traduz-se aqui, no ponto único, para o cliente do assistente
                            // não mudar nada.
                            try
                            {
                                // The model name from the original request is written into the
                                // translated reply.
                                conteudo = ConversaoMiddlewareIA.RespostaParaOpenAI(conteudo, modelo);
                            }
                            catch (JsonException)
                            {
                                Trace.TraceWarning("IaAcessibilidade: resposta do AI Middleware ilegível: {0}",
                                    EncaminhamentoIA.ExcertoErro(conteudo, 500));

                                return Request.CreateResponse(HttpStatusCode.BadGateway,
                                    ResultadoOperacao<object>.Falha("O serviço de IA devolveu uma resposta inesperada. Tente novamente ou contacte o apoio."));
                            }

                            return new HttpResponseMessage((HttpStatusCode)estadoEnviado)
                            {
                                Content = new StringContent(conteudo, Encoding.UTF8, "application/json")
                            };
                        }

                        // When the provider sends no content type, application/json is used. Only
                        // the media type is kept, and StringContent re-encodes the text as UTF-8.
                        string tipo = resposta.Content.Headers.ContentType == null
                            ? "application/json"
                            : resposta.Content.Headers.ContentType.MediaType;

                        return new HttpResponseMessage((HttpStatusCode)estadoEnviado)
                        {
                            Content = new StringContent(conteudo, Encoding.UTF8, tipo)
                        };
                    }
                }
            }
            catch (TaskCanceledException ex)
            {
                // A timeout or cancelled send is answered with 504 rather than 503, so the client
                // can tell a slow provider from an unreachable one.
                Trace.TraceWarning("IaAcessibilidade: tempo esgotado a contactar o fornecedor de IA ({0}).", ex.Message);

                return Request.CreateResponse(HttpStatusCode.GatewayTimeout,
                    ResultadoOperacao<object>.Falha("O serviço de IA demorou demasiado a responder. Tente novamente."));
            }
            catch (HttpRequestException ex)
            {
                // DNS, connection or other transport errors from the send are answered with 503.
                Trace.TraceWarning("IaAcessibilidade: falha de rede a contactar o fornecedor de IA ({0}).", ex.Message);

                return Request.CreateResponse(HttpStatusCode.ServiceUnavailable,
                    ResultadoOperacao<object>.Falha("Não consegui contactar o serviço de IA. Tente novamente."));
            }
        }
    }
}
