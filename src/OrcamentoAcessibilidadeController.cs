/*
 * Exposes budget endpoints under acessibilidade/orcamento. They cover listing folios and budget
 * lines, plus validate and save pairs for creating a folio and for initial and reinforcement
 * values. Lookups and validations return service results directly. Saves refuse a null body and go
 * through the base idempotency wrapper with this controller's own static registers, one per kind of
 * save. Initial and reinforcement values share one service and one save path, told apart by the
 * TipoValorOrcamento passed in, which also picks the register.
 */
using System.Web.Http;
using ContabilidadeDAL.Acessibilidade;

namespace CybeLio.WebApi.Acessibilidade
{
    [RoutePrefix("acessibilidade/orcamento")]
    public class OrcamentoAcessibilidadeController : BaseVozController
    {
        [HttpGet]
        [Route("folios")]
        public IHttpActionResult Folios()
        {
            return Ok(new OrcamentoConsultaAcessService().Folios(Contexto));
        }

        [HttpGet]
        [Route("rubricas")]
        public IHttpActionResult Rubricas(string folio = null, string rubrica = null)
        {
            // Both filters are optional query values and go to the service as null when absent.
            return Ok(new OrcamentoConsultaAcessService().Rubricas(Contexto, folio, rubrica));
        }

        [HttpPost]
        [Route("folio/validar")]
        public IHttpActionResult ValidarFolio([FromBody] PedidoOrcamentoFolio pedido)
        {
            return Ok(new OrcamentoFolioAcessService().Validar(Contexto, pedido));
        }

        [HttpPost]
        [Route("folio")]
        public IHttpActionResult GravarFolio([FromBody] PedidoOrcamentoFolio pedido)
        {
            if (pedido == null) return Ok(ResultadoOperacao<OrcamentoFolioCriado>.Falha("Pedido vazio."));
            // No keep rule is passed, so the base overload's Sucesso check decides which results
            // the register keeps.
            return ComIdempotencia(Gravacoes, pedido.ChaveIdempotencia,
                ctx => new OrcamentoFolioAcessService().Gravar(ctx, pedido));
        }

        [HttpPost]
        [Route("inicial/validar")]
        public IHttpActionResult ValidarInicial([FromBody] PedidoValorOrcamento pedido)
        {
            return Ok(new ValorOrcamentoAcessService().Validar(Contexto, TipoValorOrcamento.Inicial, pedido));
        }

        [HttpPost]
        [Route("inicial")]
        public IHttpActionResult GravarInicial([FromBody] PedidoValorOrcamento pedido)
        {
            return GravarValor(TipoValorOrcamento.Inicial, pedido);
        }

        [HttpPost]
        [Route("reforco/validar")]
        public IHttpActionResult ValidarReforco([FromBody] PedidoValorOrcamento pedido)
        {
            return Ok(new ValorOrcamentoAcessService().Validar(Contexto, TipoValorOrcamento.Reforco, pedido));
        }

        [HttpPost]
        [Route("reforco")]
        public IHttpActionResult GravarReforco([FromBody] PedidoValorOrcamento pedido)
        {
            return GravarValor(TipoValorOrcamento.Reforco, pedido);
        }

        /// <summary>
        /// Initial values and reinforcements each have their own register, so the same client key
        /// sent for an initial value and then for a reinforcement counts as two requests.
        /// </summary>
        private IHttpActionResult GravarValor(TipoValorOrcamento tipo, PedidoValorOrcamento pedido)
        {
            if (pedido == null) return Ok(ResultadoOperacao<ValorOrcamentoGravado>.Falha("Pedido vazio."));
            return ComIdempotencia(tipo == TipoValorOrcamento.Inicial ? GravacoesInicial : GravacoesReforco, pedido.ChaveIdempotencia,
                ctx => new ValorOrcamentoAcessService().Gravar(ctx, tipo, pedido));
        }

        /// <summary>
        /// These registers are separate from the commitments controller's register and from each
        /// other, so keys are compared only among saves of one kind. Each is built with a 30-minute
        /// span and a null clock delegate.
        /// </summary>
        private static readonly RegistoIdempotencia Gravacoes = new RegistoIdempotencia(System.TimeSpan.FromMinutes(30), null);
        private static readonly RegistoIdempotencia GravacoesInicial = new RegistoIdempotencia(System.TimeSpan.FromMinutes(30));
        private static readonly RegistoIdempotencia GravacoesReforco = new RegistoIdempotencia(System.TimeSpan.FromMinutes(30));
    }
}
