/*
 * Exposes commitment endpoints under acessibilidade/compromissos. They cover supplier and
 * budget-line lookups, plus validate and save pairs for commitments from an RN, simplified
 * commitments and RDF expense documents. Each action builds a fresh service and passes it the
 * caller's context, and lookups and validations return the service result as is. Saves refuse a
 * null body and then go through the base idempotency wrapper. They use one static register shared
 * by every save in this controller, with a rule for each kind of save that decides which results
 * the register keeps.
 */
using System;
using System.Net.Http;
using System.Web.Http;
using ContabilidadeDAL.Acessibilidade;

namespace CybeLio.WebApi.Acessibilidade
{
    [RoutePrefix("acessibilidade/compromissos")]
    public class CompromissosAcessibilidadeController : BaseVozController
    {
        [HttpGet]
        [Route("fornecedores")]
        public IHttpActionResult Fornecedores(string texto = null)
        {
            return Ok(new CompromissosAcessService().Fornecedores(Contexto, texto));
        }

        [HttpGet]
        [Route("rn-para-requisicao")]
        public IHttpActionResult RNParaRequisicao(int fornecedor = 0, int pagina = 1)
        {
            return Ok(new CompromissosAcessService().RNParaRequisicao(Contexto, fornecedor, pagina));
        }

        [HttpPost]
        [Route("da-rn/validar")]
        public IHttpActionResult Validar([FromBody] PedidoCompromissoRN pedido)
        {
            return Ok(new CompromissosAcessService().Validar(Contexto, pedido));
        }

        [HttpPost]
        [Route("da-rn")]
        public IHttpActionResult Gravar([FromBody] PedidoCompromissoRN pedido)
        {
            // A missing body is answered with a failed result inside a 200 response, the same
            // envelope the services return, not an HTTP error status.
            if (pedido == null) return Ok(ResultadoOperacao<CompromissoGravado>.Falha("Pedido vazio."));
            // The service is created inside the lambda, so whether the save runs is left to the
            // register. CompromissosAcessService.GuardarNaIdempotencia replaces the default
            // success check as the keep rule.
            return ComIdempotencia(Gravacoes, pedido.ChaveIdempotencia,
                ctx => new CompromissosAcessService().Gravar(ctx, pedido), CompromissosAcessService.GuardarNaIdempotencia);
        }

        [HttpPost]
        [Route("simplificado/validar")]
        public IHttpActionResult ValidarSimplificado([FromBody] PedidoCompromissoSimplificado pedido)
        {
            return Ok(new CompromissoSimplificadoAcessService().Validar(Contexto, pedido));
        }

        [HttpPost]
        [Route("simplificado")]
        public IHttpActionResult GravarSimplificado([FromBody] PedidoCompromissoSimplificado pedido)
        {
            if (pedido == null) return Ok(ResultadoOperacao<CompromissoSimplificadoGravado>.Falha("Pedido vazio."));
            // Simplified commitments take their keep rule from RegrasSimplificado, not from the
            // service class.
            return ComIdempotencia(Gravacoes, pedido.ChaveIdempotencia,
                ctx => new CompromissoSimplificadoAcessService().Gravar(ctx, pedido),
                RegrasSimplificado.GuardarNaIdempotencia);
        }

        [HttpGet]
        [Route("rdf/lancamentos-tipo")]
        public IHttpActionResult LancamentosTipo(string texto = null, int pagina = 1)
        {
            return Ok(new RDFAcessService().LancamentosTipo(Contexto, texto, pagina));
        }

        [HttpGet]
        [Route("rdf/lancamentos-tipo/detalhe")]
        public IHttpActionResult DetalheLancamentoTipo(int id = 0, string texto = null, string dataRDF = null)
        {
            // dataRDF arrives as a raw string and is passed on unparsed, together with the id and
            // the search text.
            return Ok(new RDFAcessService().DetalheLancamentoTipo(Contexto, id, texto, dataRDF));
        }

        [HttpGet]
        [Route("rdf/contas")]
        public IHttpActionResult ContasRDF(int numeroCompromisso = 0, string tipo = null, string texto = null, int registo = 0)
        {
            return Ok(new RDFAcessService().Contas(Contexto, numeroCompromisso, tipo, texto, registo));
        }

        [HttpPost]
        [Route("rdf/validar")]
        public IHttpActionResult ValidarRDF([FromBody] PedidoRDF pedido)
        {
            return Ok(new RDFAcessService().Validar(Contexto, pedido));
        }

        [HttpPost]
        [Route("rdf")]
        public IHttpActionResult GravarRDF([FromBody] PedidoRDF pedido)
        {
            if (pedido == null) return Ok(ResultadoOperacao<RDFGravado>.Falha("Pedido vazio."));
            // RDF saves share the same register as the other commitment saves. Their keys still
            // differ, because each key embeds the client key.
            return ComIdempotencia(Gravacoes, pedido.ChaveIdempotencia,
                ctx => new RDFAcessService().Gravar(ctx, pedido), RDFAcessService.GuardarNaIdempotencia);
        }

        /// <summary>
        /// One register for the whole controller class, kept for the life of the process and built
        /// with a 30-minute span and a null clock delegate.
        /// </summary>
        private static readonly RegistoIdempotencia Gravacoes = new RegistoIdempotencia(TimeSpan.FromMinutes(30), null);
    }
}
