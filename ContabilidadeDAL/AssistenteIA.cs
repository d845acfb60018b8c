/*
 * Settings, per-user keys, routing and the OpenAI <-> messages conversions of the AI relay.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ContabilidadeDAL.AssistenteIA.Middleware
{
    /// <summary>appSettings "AIMiddleware:ChaveEscola".</summary>
    public class ConfiguracaoMiddleware
    {
        /// <summary>
        /// School secret from which the per-user sub-keys are derived. It is read through the
        /// function passed to Ler, so any lookup can be supplied.
        /// </summary>
        public string ChaveEscola { get; set; }

        public static ConfiguracaoMiddleware Ler(Func<string, string> configuracao)
        {
            return new ConfiguracaoMiddleware { ChaveEscola = configuracao("AIMiddleware:ChaveEscola") };
        }
    }

    /// <summary>
    /// Keeps the school key private; an instance can only be built through DaInstalacao.
    /// </summary>
    public class CredenciaisMiddleware
    {
        private readonly string chaveEscola;

        private CredenciaisMiddleware(string chaveEscola)
        {
            this.chaveEscola = chaveEscola;
        }

        public static CredenciaisMiddleware DaInstalacao(ConfiguracaoMiddleware config)
        {
            return new CredenciaisMiddleware(config.ChaveEscola);
        }

        /// <summary>
        /// Call this before ObterSubChave, which passes the key to Encoding.UTF8.GetBytes, and that
        /// call throws on null.
        /// </summary>
        public bool TemChaveEscola()
        {
            return !string.IsNullOrWhiteSpace(chaveEscola);
        }

        /// <summary>"id.assinatura": HMAC-SHA256 da chave da escola sobre o id do utilizador.</summary>
        public string ObterSubChave(int idUtilizador)
        {
            // Result is "<id>.<64 hex characters>", an HMAC of the id's decimal text. The same
            // school key and id always give the same sub-key, and the id can be read back from the
            // prefix. Example: id 42 gives "42." followed by the digest of "42".
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(chaveEscola)))
                return idUtilizador + "." + string.Concat(hmac.ComputeHash(Encoding.UTF8.GetBytes(idUtilizador.ToString()))
                    .Select(b => b.ToString("x2")));
        }
    }

    /// <summary>
    /// Where a relay request goes and how it is authenticated. Middleware marks requests that need
    /// reshaping; ModelId, when set, replaces the request's model.
    /// </summary>
    public class DestinoIA
    {
        public string Url { get; set; }
        public string NomeCabecalho { get; set; }
        public string Chave { get; set; }
        public bool Middleware { get; set; }
        public string ModelId { get; set; }
    }

    public static class EncaminhamentoIA
    {
        /// <summary>
        /// O middleware quando há sub-chave e URL; senão o fornecedor direto de "IA:Url" e "IA:Chave";
        /// null quando nenhum está configurado.
        /// </summary>
        public static DestinoIA Destino(Func<string, string> configuracao, string chaveMiddleware)
        {
            // The middleware wins whenever both a sub-key and its URL are present. ModelId may be
            // null, and PedidoParaMiddleware then keeps the request's own model.
            string url = configuracao("AIMiddleware:Url");
            if (!string.IsNullOrWhiteSpace(chaveMiddleware) && !string.IsNullOrWhiteSpace(url))
                return new DestinoIA { Url = url, NomeCabecalho = "x-api-key", Chave = chaveMiddleware, Middleware = true,
                    ModelId = configuracao("AIMiddleware:ModelId") };

            // Fallback to the direct provider, which uses a Bearer Authorization header and leaves
            // Middleware false and ModelId null.
            url = configuracao("IA:Url");
            string chave = configuracao("IA:Chave");
            if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(chave)) return null;
            return new DestinoIA { Url = url, NomeCabecalho = "Authorization", Chave = "Bearer " + chave };
        }

        /// <summary>Sucessos e erros do próprio pedido (400, 413) passam; o resto é 502.</summary>
        public static int EstadoParaCliente(int estado)
        {
            // Examples: 200 and 201 pass through, as do 400 and 413, while 401, 429 and 500 all
            // become 502, so upstream authentication and rate errors reach the client as a gateway
            // failure.
            if ((estado >= 200 && estado < 300) || estado == 400 || estado == 413) return estado;
            return 502;
        }

        /// <summary>
        /// Shortens upstream error bodies. With maximo 5, "abcdefgh" becomes "abcde…"; a text of
        /// exactly 5 characters is kept whole; null gives "".
        /// </summary>
        public static string ExcertoErro(string texto, int maximo)
        {
            if (texto == null) return "";
            return texto.Length <= maximo ? texto : texto.Substring(0, maximo) + "…";
        }
    }

    public static class ConversaoMiddlewareIA
    {
        /// <summary>O "model" do pedido; null quando falta ou o corpo não é JSON.</summary>
        public static string ModeloDoPedido(string corpo)
        {
            try
            {
                // A missing "model" gives null through ?.. A body that is not a JSON object makes
                // Parse throw a JsonReaderException, which is a JsonException and is caught below.
                return JObject.Parse(corpo)["model"]?.ToString();
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>As mensagens "system" vão para "system"; as outras seguem em "messages".</summary>
        public static string PedidoParaMiddleware(string corpo, string modelId)
        {
            // Unlike ModeloDoPedido, a body that is not a JSON object throws here.
            JObject pedido = JObject.Parse(corpo);
            // A missing or non-array "messages" becomes empty, and items that are not objects are
            // skipped.
            var mensagens = (pedido["messages"] as JArray ?? new JArray()).OfType<JObject>().ToList();
            // The configured modelId overrides the request's model, and max_tokens defaults to
            // 1024 when absent. Each forwarded message keeps only role and content, so any other
            // fields are dropped.
            var resultado = new JObject
            {
                ["model"] = modelId ?? (string)pedido["model"],
                ["max_tokens"] = pedido["max_tokens"] ?? 1024,
                ["messages"] = new JArray(mensagens.Where(m => (string)m["role"] != "system")
                    .Select(m => new JObject { ["role"] = m["role"], ["content"] = m["content"] }))
            };
            // Several system messages are joined with newlines, in order. With none, the "system"
            // field is left out entirely.
            string sistema = string.Join("\n", mensagens.Where(m => (string)m["role"] == "system").Select(m => (string)m["content"]));
            if (sistema != "") resultado["system"] = sistema;
            // Temperature is copied only when present, and no other request fields are forwarded.
            if (pedido["temperature"] != null) resultado["temperature"] = pedido["temperature"];
            return resultado.ToString(Formatting.None);
        }

        public static string RespostaParaOpenAI(string conteudo, string modelo)
        {
            // Throws if the reply is not a JSON object.
            JObject resposta = JObject.Parse(conteudo);
            // Only "text" blocks are kept, joined with no separator; blocks of any other type are
            // dropped.
            string texto = string.Concat((resposta["content"] as JArray ?? new JArray()).OfType<JObject>()
                .Where(c => (string)c["type"] == "text").Select(c => (string)c["text"]));
            // A missing usage block or count becomes 0, and total_tokens below is the sum of the
            // two counts.
            int entrada = (int?)resposta["usage"]?["input_tokens"] ?? 0;
            int saida = (int?)resposta["usage"]?["output_tokens"] ?? 0;
            // "created" is the time of conversion, not the upstream time. A stop_reason of
            // "max_tokens" maps to finish_reason "length", and any other value maps to "stop".
            return new JObject
            {
                ["id"] = resposta["id"],
                ["object"] = "chat.completion",
                ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                ["model"] = modelo ?? (string)resposta["model"],
                ["choices"] = new JArray(new JObject
                {
                    ["index"] = 0,
                    ["message"] = new JObject { ["role"] = "assistant", ["content"] = texto },
                    ["finish_reason"] = (string)resposta["stop_reason"] == "max_tokens" ? "length" : "stop"
                }),
                ["usage"] = new JObject { ["prompt_tokens"] = entrada, ["completion_tokens"] = saida, ["total_tokens"] = entrada + saida }
            }.ToString(Formatting.None);
        }
    }
}
