/*
 * Shared pieces of the voice interface: an exception filter that turns unhandled errors into a
 * generic 500 reply, a message handler that hides the interface behind a configuration switch, and
 * a route that reports a fixed version value.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Filters;
using ContabilidadeDAL.Acessibilidade;

namespace CybeLio.WebApi.Acessibilidade
{
    /// <summary>Erros não tratados: regista e devolve 500 com uma mensagem genérica.</summary>
    public class FiltroExcecoesAcessibilidade : ExceptionFilterAttribute
    {
        public const string MensagemErro = "Ocorreu um erro na Contabilidade. Tente novamente ou contacte o apoio.";

        public override void OnException(HttpActionExecutedContext contexto)
        {
            // The logging is wrapped so that a failing trace listener can't stop the 500 reply
            // below.
            try { Trace.TraceError("Acessibilidade: " + contexto.Exception); }
            catch { }
            contexto.Response = contexto.Request.CreateResponse(
                HttpStatusCode.InternalServerError,
                ResultadoOperacao<object>.Falha(MensagemErro));
        }
    }

    /// <summary>
    /// Devolve 404 enquanto a acessibilidade não estiver ativa na configuração.
    /// </summary>
    public class HandlerAcessibilidadeAtiva : DelegatingHandler
    {
        public static bool Ativo()
        {
            // Only the text true, in any letter case, turns the interface on. A missing key yields
            // null and so leaves it off.
            return string.Equals(ConfigurationManager.AppSettings["Acessibilidade:Ativo"],
                "true", StringComparison.OrdinalIgnoreCase);
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The 404 is returned before the request reaches any controller.
            if (!Ativo())
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
            return base.SendAsync(request, cancellationToken);
        }
    }

    [RoutePrefix("acessibilidade")]
    public class VersaoAcessibilidadeController : ApiController
    {
        [HttpGet]
        [Route("versao")]
        public IHttpActionResult GetVersao()
        {
            return Ok(new { versao = ConfigAcessibilidade.VersaoContrato });
        }
    }
}
