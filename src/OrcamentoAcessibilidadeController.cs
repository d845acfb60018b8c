/*
 * Exposes budget endpoints under acessibilidade/orcamento. They cover listing folios and budget
 * lines, plus validate and save pairs for creating a folio and for initial and reinforcement
 * values. Lookups and validations return service results directly. Saves refuse a null body and go
 * through the base idempotency wrapper with this controller's own static register. Initial and
 * reinforcement values share one service and one save path, told apart only by the
 * TipoValorOrcamento passed in.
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
        /// The tipo is captured in the lambda but is not part of the register key, which holds only
        /// user and client key. The same client key sent for an initial value and then for a
        /// reinforcement therefore counts as one request.
        /// </summary>
        private IHttpActionResult GravarValor(TipoValorOrcamento tipo, PedidoValorOrcamento pedido)
        {
            if (pedido == null) return Ok(ResultadoOperacao<ValorOrcamentoGravado>.Falha("Pedido vazio."));
            return ComIdempotencia(Gravacoes, pedido.ChaveIdempotencia,
                ctx => new ValorOrcamentoAcessService().Gravar(ctx, tipo, pedido));
        }

        /// <summary>
        /// This register is separate from the commitments controller's register, so keys are
        /// compared only among budget saves. It is built with a 30-minute span and a null clock
        /// delegate.
        /// </summary>
        private static readonly ContabilidadeDAL.Acessibilidade.RegistoIdempotencia Gravacoes = new ContabilidadeDAL.Acessibilidade.RegistoIdempotencia(System.TimeSpan.FromMinutes(30), (System.Func<System.DateTime>)null);
    }
}
