/*
 * Routes the voice interface's needs requests: checking and saving a request, checking and saving
 * a change of its state, and lookups of suppliers, a supplier's products, requests by state and
 * one request by number. Saving a request and saving its state go through separate static
 * idempotency registries keyed by the request's ChaveIdempotencia. Every reply is 200 OK carrying
 * the service's ResultadoOperacao, failures included.
 */
using System;
using System.Web.Http;
using ContabilidadeDAL.DAL;
using ContabilidadeDAL.Acessibilidade;

namespace CybeLio.WebApi.Acessibilidade
{
    /// <summary>
    /// Rotas em /acessibilidade/rn/...
    /// (a consulta por estado usa /acessibilidade/relacoes-necessidades/por-estado).
    /// </summary>
    [RoutePrefix("acessibilidade/rn")]
    public class RelacoesNecessidadesAcessibilidadeController : BaseVozController
    {
        /// <summary>
        /// Static, so keys survive across the per-request controller instances.
        /// </summary>
        private static readonly RegistoIdempotencia Gravacoes = new RegistoIdempotencia(TimeSpan.FromMinutes(30));
        private static readonly RegistoIdempotencia Estados = new RegistoIdempotencia(TimeSpan.FromMinutes(30));

        [HttpPost]
        [Route("validar")]
        public IHttpActionResult Validar([FromBody] PedidoRN pedido)
        {
            return Ok(new RNAcessService().Validar(Contexto, pedido));
        }

        [HttpPost]
        [Route("")]
        public IHttpActionResult Gravar([FromBody] PedidoRN pedido)
        {
            if (pedido == null)
                return Ok(ResultadoOperacao<RNGravada>.Falha("Pedido vazio."));
            return ComIdempotencia(Gravacoes, pedido.ChaveIdempotencia,
                ctx => new RNAcessService().Gravar(ctx, pedido));
        }

        [HttpPost]
        [Route("estado/validar")]
        public IHttpActionResult ValidarEstado([FromBody] PedidoEstadoRN pedido)
        {
            return Ok(new RNEstadoAcessService().Validar(Contexto, pedido));
        }

        [HttpPost]
        [Route("estado")]
        public IHttpActionResult GravarEstado([FromBody] PedidoEstadoRN pedido)
        {
            // Checked before the key is read, since pedido.ChaveIdempotencia would throw on null.
            if (pedido == null)
                return Ok(ResultadoOperacao<RNGravada>.Falha("Pedido vazio."));
            return ComIdempotencia(Estados, pedido.ChaveIdempotencia,
                ctx => new RNEstadoAcessService().Gravar(ctx, pedido));
        }

        // ----- Consultas -----

        [HttpGet]
        [Route("fornecedores")]
        public IHttpActionResult Fornecedores(string texto = null)
        {
            return Ok(new RNAcessService().Fornecedores(Contexto, texto));
        }

        [HttpGet]
        [Route("fornecedores/{id:int}/produtos")]
        public IHttpActionResult Produtos(int id)
        {
            // Here id is the supplier's id taken from the route, not a request number.
            return Ok(new RNAcessService().Produtos(Contexto, id));
        }

        [HttpGet]
        [Route("~/acessibilidade/relacoes-necessidades/por-estado")]
        public IHttpActionResult PorEstado(string estado = null, int pagina = 1)
        {
            return Ok(new RNAcessService().PorEstado(Contexto, estado, pagina));
        }

        [HttpGet]
        [Route("{numero:int}")]
        public IHttpActionResult Obter(int numero)
        {
            return Ok(new RNAcessService().Obter(Contexto, numero));
        }
    }
}
