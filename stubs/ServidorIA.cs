/*
 * Stand-in for the school's AI middleware (an outside server, not rebuilt here). It listens on
 * 127.0.0.1, checks the per-user x-api-key ("id.hmac-sha256(school key, id)") and answers the
 * messages body with a reply that echoes the last user message. A wrong key gives 401, a body
 * without a user message gives 400.
 * Start: mono ia.exe <port> <school key>
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public static class ServidorIA
    {
        public static void Main(string[] args)
        {
            Iniciar(int.Parse(args[0]), args[1]);
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }

        public static HttpListener Iniciar(int porta, string chaveEscola)
        {
            var servidor = new HttpListener();
            servidor.Prefixes.Add("http://127.0.0.1:" + porta + "/");
            servidor.Start();
            new System.Threading.Thread(() =>
            {
                while (servidor.IsListening)
                {
                    HttpListenerContext contexto;
                    try { contexto = servidor.GetContext(); } catch (HttpListenerException) { return; }
                    int estado;
                    string resposta = Responder(contexto.Request, chaveEscola, out estado);
                    byte[] bytes = Encoding.UTF8.GetBytes(resposta);
                    contexto.Response.StatusCode = estado;
                    contexto.Response.ContentType = "application/json";
                    contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    contexto.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return servidor;
        }

        private static string Responder(HttpListenerRequest pedido, string chaveEscola, out int estado)
        {
            string chave = pedido.Headers["x-api-key"] ?? "";
            string id = chave.Split('.')[0];
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(chaveEscola)))
            {
                string esperada = id + "." + string.Concat(hmac.ComputeHash(Encoding.UTF8.GetBytes(id)).Select(b => b.ToString("x2")));
                estado = 401;
                if (chave != esperada) return "{\"type\":\"error\",\"error\":{\"type\":\"authentication_error\"}}";
            }
            JObject corpo = JObject.Parse(new StreamReader(pedido.InputStream, Encoding.UTF8).ReadToEnd());
            JToken ultima = (corpo["messages"] as JArray ?? new JArray()).LastOrDefault(m => (string)m["role"] == "user");
            estado = 400;
            if (ultima == null) return "{\"type\":\"error\",\"error\":{\"type\":\"invalid_request_error\",\"message\":\"messages sem user\"}}";
            string texto = "Recebi: " + ultima["content"];
            estado = 200;
            return new JObject
            {
                ["id"] = "msg_" + Guid.NewGuid().ToString("N"),
                ["type"] = "message",
                ["role"] = "assistant",
                ["model"] = corpo["model"],
                ["content"] = new JArray(new JObject { ["type"] = "text", ["text"] = texto }),
                ["stop_reason"] = "end_turn",
                ["usage"] = new JObject { ["input_tokens"] = ultima["content"].ToString().Length, ["output_tokens"] = texto.Length }
            }.ToString();
        }
    }
}
