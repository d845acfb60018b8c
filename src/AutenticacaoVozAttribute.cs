/*
 * Runs before each Web API action and either sets a 401 or 400 response or prepares the request.
 * It reads a Bearer token and loads the session through SessoesVoz.Obter; only then does it read
 * the active fiscal year, so a request without a valid session never reaches the year query. It
 * checks the X-Ano header against that year, stores the built ContextoOperacao and the raw token
 * in request.Properties, and sets the current principal from the session's profiles.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Principal;
using System.Threading;
using System.Web;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using ContabilidadeDAL.Acessibilidade;

namespace CybeLio.WebApi.Acessibilidade
{
    /// <summary>
    /// O utilizador entra uma vez, na página da Voz, e usa o resto sem voltar a pôr nada.
    ///
    /// Ele manda o cartão num cabeçalho que o leitor de ecrã lê; o ano de trabalho vem noutro,
    /// porque o ano pode mudar no meio do dia. Aqui, em cima de cada tarefa, confirma-se
    /// o cartão e junta-se o que a tarefa precisa: escola, ano e quem é.
    /// </summary>
    public class AutenticacaoVozAttribute : AuthorizationFilterAttribute
    {
        /// <summary>
        /// Keys under which this filter stores the operation context and the raw token in
        /// request.Properties for the rest of the request.
        /// </summary>
        public const string ChaveContexto = "Acessibilidade.Contexto";
        public const string ChaveToken = "Acessibilidade.Token";

        public override void OnAuthorization(HttpActionContext actionContext)
        {
            var request = actionContext.Request;

            var cabecalho = request.Headers.Authorization;
            // The scheme is compared case-insensitively. A missing header or any other scheme
            // leaves the token null, which Obter turns into no session and so a 401.
            string token = cabecalho != null && string.Equals(cabecalho.Scheme, "Bearer", System.StringComparison.OrdinalIgnoreCase)
                ? cabecalho.Parameter : null;

            var sessao = new SessoesVoz().Obter(token);
            if (sessao == null)
            {
                // Sem isto, o 401 seria trocado pelo redireccionamento para a página de login.
                if (HttpContext.Current != null)
                    HttpContext.Current.Response.SuppressFormsAuthenticationRedirect = true;

                actionContext.Response = request.CreateResponse(HttpStatusCode.Unauthorized,
                    ResultadoOperacao<object>.Falha("A sessão terminou. Entre de novo."));
                return;
            }

            int ano = ContextoVoz.AnoAtivo();

            // Only the first X-Ano value is used, and a missing header gives null.
            string vindo = request.Headers.TryGetValues("X-Ano", out var valores) ? valores.FirstOrDefault() : null;
            // AnoDoPedido gets the header value and the active year; a null result means the year
            // is refused with 400.
            int? anoPedido = PoliticaSessao.AnoDoPedido(vindo, ano);
            if (anoPedido == null)
            {
                actionContext.Response = request.CreateResponse(HttpStatusCode.BadRequest,
                    ResultadoOperacao<object>.Falha("Ano económico inválido."));
                return;
            }

            // The context carries the checked year from the header, not necessarily the active
            // one.
            request.Properties[ChaveContexto] = ContextoVoz.Construir(sessao, anoPedido.Value, ContextoVoz.IpDoPedido());
            request.Properties[ChaveToken] = token;

            // Perfis never includes the Inovar marker because ParaSessao strips it, so role checks
            // cannot see it. The principal is set on both the thread and HttpContext so either
            // route reads the same user.
            var principal = new GenericPrincipal(new GenericIdentity(sessao.Utilizador), sessao.Perfis.ToArray());
            Thread.CurrentPrincipal = principal;
            if (HttpContext.Current != null) HttpContext.Current.User = principal;
        }
    }
}
