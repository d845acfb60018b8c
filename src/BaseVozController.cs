/*
 * Base for the accessibility controllers. It reads the operation context and token that earlier
 * pipeline stages left in the request properties. It also wraps save actions so that they run
 * through an idempotency register, keyed by the caller and a client-supplied key.
 */
using System;
using System.Net.Http;
using System.Web.Http;
using ContabilidadeDAL.Acessibilidade;

namespace CybeLio.WebApi.Acessibilidade
{
    [AutenticacaoVozAttribute]
    public abstract class BaseVozController : ApiController
    {
        protected ContextoOperacao Contexto
        {
            get { return (ContextoOperacao)Request.Properties[AutenticacaoVozAttribute.ChaveContexto]; }
        }

        protected string Token
        {
            get { return (string)Request.Properties[AutenticacaoVozAttribute.ChaveToken]; }
        }

        protected IHttpActionResult ComIdempotencia<T>(RegistoIdempotencia registo, string chaveCliente, Func<ContextoOperacao, ResultadoOperacao<T>> gravar)
        {
            // Uses the result's Sucesso flag as the guardar rule handed to the register.
            return ComIdempotencia<T>(registo, chaveCliente, gravar, r => r.Sucesso);
        }

        protected IHttpActionResult ComIdempotencia<T>(RegistoIdempotencia registo, string chaveCliente, Func<ContextoOperacao, ResultadoOperacao<T>> gravar, Func<ResultadoOperacao<T>, bool> guardar)
        {
            // A blank key, or one equal to Guid.Empty's text, is refused with a failed result
            // before the register or the save is reached.
            if (String.IsNullOrWhiteSpace(chaveCliente) || chaveCliente.Trim() == Guid.Empty.ToString())
            {
                return Ok(ResultadoOperacao<T>.Falha("Pedido sem identificador."));
            }

            var ctx = Contexto;
            // The register key joins user id, user name and client key, so the same client key
            // sent by two users counts as two separate requests.
            return Ok(registo.Executar(ctx.IdUtilizador + ":" + ctx.NomeUtilizador + ":" + chaveCliente, () => gravar(ctx), guardar));
        }
    }
}
