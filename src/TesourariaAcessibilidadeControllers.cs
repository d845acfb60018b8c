/*
 * Exposes the voice interface's endpoints for supplier-document authorization, payment and
 * receipts. Each action builds a fresh service, hands it the caller's Contexto from
 * BaseVozController, and wraps the result in 200 OK, so failures travel as ResultadoOperacao.Falha
 * bodies rather than HTTP errors. Validar routes only run the service's checks. The matching save
 * routes go through ComIdempotencia with the request's ChaveIdempotencia, so a registry can
 * recognise a repeated key. Listing routes take optional text filters and a page that defaults to
 * 1.
 */
using System;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Web.Http.Filters;
using ContabilidadeDAL.DAL;
using ContabilidadeDAL.Acessibilidade;
using InovarMais.Core.Ext;
using InovarMais.Core.Shared;
using InovarServices;

namespace CybeLio.WebApi.Acessibilidade
{
    [RoutePrefix("acessibilidade/pagamentos")]
    public class PagamentosAcessibilidadeController : BaseVozController
    {
        /// <summary>
        /// Static so that one registry serves every request, because Web API builds a new
        /// controller for each request. Authorization saves and payment saves use separate
        /// registries, each built with a 30-minute span, so one key used for both operations lands
        /// in two stores.
        /// </summary>
        private static readonly RegistoIdempotencia Gravacoes = new RegistoIdempotencia(TimeSpan.FromMinutes(30));
        private static readonly RegistoIdempotencia GravacoesPagamento = new RegistoIdempotencia(TimeSpan.FromMinutes(30));

        [HttpGet]
        [Route("autorizacao/pendentes")]
        public IHttpActionResult Pendentes(string fornecedor = null, string texto = null, int pagina = 1)
        {
            return Ok(new AutorizacaoAcessService().PorAutorizar(Contexto, fornecedor, texto, pagina));
        }

        [HttpPost]
        [Route("autorizacao/validar")]
        public IHttpActionResult Validar([FromBody] PedidoAutorizacao pedido)
        {
            // Doesn't pass through a registry, so every repeated call reaches the service.
            return Ok(new AutorizacaoAcessService().Validar(Contexto, pedido));
        }

        [HttpPost]
        [Route("autorizacao")]
        public IHttpActionResult Gravar([FromBody] PedidoAutorizacao pedido)
        {
            // The null check has to come first because the next statement reads
            // pedido.ChaveIdempotencia, which would throw on an empty or unreadable body.
            if (pedido == null)
                return Ok(ResultadoOperacao<AutorizacaoGravada>.Falha("Pedido vazio."));
            // The save runs inside the delegate and gets its context as ctx from ComIdempotencia
            // rather than from Contexto. GuardarNaIdempotencia is a third argument that only the
            // authorization and payment saves pass.
            return ComIdempotencia(Gravacoes, pedido.ChaveIdempotencia,
                ctx => new AutorizacaoAcessService().Gravar(ctx, pedido),
                AutorizacaoAcessService.GuardarNaIdempotencia);
        }

        [HttpGet]
        [Route("pendentes")]
        public IHttpActionResult PorPagar(string fornecedor = null, string texto = null, int pagina = 1)
        {
            return Ok(new PagamentoAcessService().PorPagar(Contexto, fornecedor, texto, pagina));
        }

        [HttpPost]
        [Route("validar")]
        public IHttpActionResult ValidarPagamento([FromBody] PedidoPagamento pedido)
        {
            return Ok(new PagamentoAcessService().Validar(Contexto, pedido));
        }

        [HttpPost]
        [Route("")]
        public IHttpActionResult GravarPagamento([FromBody] PedidoPagamento pedido)
        {
            if (pedido == null)
                return Ok(ResultadoOperacao<PagamentoGravado>.Falha("Pedido vazio."));
            return ComIdempotencia(GravacoesPagamento, pedido.ChaveIdempotencia,
                ctx => new PagamentoAcessService().Gravar(ctx, pedido),
                PagamentoAcessService.GuardarNaIdempotencia);
        }
    }

    [RoutePrefix("acessibilidade/recibos")]
    public class RecibosAcessibilidadeController : BaseVozController
    {
        /// <summary>
        /// Each receipt operation has its own registry, so keys for creating, editing and deleting
        /// are looked up apart.
        /// </summary>
        private static readonly RegistoIdempotencia Gravacoes = new RegistoIdempotencia(TimeSpan.FromMinutes(30));
        private static readonly RegistoIdempotencia Edicoes = new RegistoIdempotencia(TimeSpan.FromMinutes(30));
        private static readonly RegistoIdempotencia Apagamentos = new RegistoIdempotencia(TimeSpan.FromMinutes(30));

        [HttpPost]
        [Route("validar")]
        public IHttpActionResult Validar([FromBody] PedidoRecibo pedido)
        {
            return Ok(new RecibosAcessService().Validar(Contexto, pedido));
        }

        [HttpPost]
        [Route("")]
        public IHttpActionResult Gravar([FromBody] PedidoRecibo pedido)
        {
            if (pedido == null)
                return Ok(ResultadoOperacao<ReciboCriado>.Falha("Pedido vazio."));
            return ComIdempotencia(Gravacoes, pedido.ChaveIdempotencia,
                ctx => new RecibosAcessService().Gravar(ctx, pedido));
        }

        [HttpGet]
        [Route("")]
        public IHttpActionResult Pesquisar([FromUri] FiltroRecibos filtro)
        {
            // FiltroRecibos is bound from the query string. A value that can't be converted, such
            // as text where a date or number is expected, makes ModelState invalid and the search
            // doesn't run.
            if (!ModelState.IsValid)
                return Ok(ResultadoOperacao<PaginaRecibos>.Falha(
                    "Filtro inválido: verifique as datas (aaaa-mm-dd) e os valores."));
            return Ok(new RecibosAcessService().Pesquisar(Contexto, filtro));
        }

        [HttpGet]
        [Route("{id:int}")]
        public IHttpActionResult Obter(int id)
        {
            // Because of the int constraint, a non-numeric segment never reaches this action.
            return Ok(new RecibosAcessService().Obter(Contexto, id));
        }

        [HttpPost]
        [Route("editar/validar")]
        public IHttpActionResult ValidarEdicao([FromBody] PedidoEdicaoRecibo pedido)
        {
            return Ok(new RecibosAcessService().ValidarEdicao(Contexto, pedido));
        }

        [HttpPost]
        [Route("editar")]
        public IHttpActionResult GravarEdicao([FromBody] PedidoEdicaoRecibo pedido)
        {
            if (pedido == null)
                return Ok(ResultadoOperacao<ReciboCriado>.Falha("Pedido vazio."));
            return ComIdempotencia(Edicoes, pedido.ChaveIdempotencia,
                ctx => new RecibosAcessService().GravarEdicao(ctx, pedido));
        }

        [HttpPost]
        [Route("apagar/validar")]
        public IHttpActionResult ValidarApagar([FromBody] PedidoApagarRecibo pedido)
        {
            return Ok(new RecibosAcessService().ValidarApagar(Contexto, pedido));
        }

        [HttpPost]
        [Route("apagar")]
        public IHttpActionResult Apagar([FromBody] PedidoApagarRecibo pedido)
        {
            if (pedido == null)
                return Ok(ResultadoOperacao<ReciboApagado>.Falha("Pedido vazio."));
            return ComIdempotencia(Apagamentos, pedido.ChaveIdempotencia,
                ctx => new RecibosAcessService().Apagar(ctx, pedido));
        }
    }
}
