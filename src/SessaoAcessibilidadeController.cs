/*
 * Handles the voice session: signing in, reading the current session, signing out and switching
 * the financial year. Sign-in derives from ApiController and passes the caller's IP and the
 * application's base URL to AutenticacaoVoz. The other routes derive from BaseVozController and
 * use its Contexto and Token.
 */
using System;
using System.Web.Http;
using ContabilidadeDAL.DAL;
using ContabilidadeDAL.Acessibilidade;

namespace CybeLio.WebApi.Acessibilidade
{
    /// <summary>Entrada em si não é idempotente (cria sessão) — sem idempotência: é autenticação.</summary>
    [RoutePrefix("acessibilidade/sessao")]
    public class SessaoAcessibilidadeController : ApiController
    {
        [HttpPost]
        [Route("entrar")]
        public IHttpActionResult Entrar([FromBody] PedidoEntrada pedido)
        {
            if (pedido == null)
                return Ok(ResultadoOperacao<DadosSessaoVoz>.Falha("Indique o utilizador."));
            return Ok(AutenticacaoVoz.Entrar(pedido.Utilizador, pedido.Senha, ContextoVoz.IpDoPedido(), UrlBase()));
        }

        private string UrlBase()
        {
            // For a path ending /App/Acessibilidade/sessao/entrar?x=1, the query is dropped and
            // lowercasing gives /app/acessibilidade/sessao/entrar. Lowercasing before the search
            // makes the match case-insensitive, and the cut keeps everything up to and including
            // /app/. If the marker isn't found, the whole lowercased path is returned.
            string url = Request.RequestUri.GetLeftPart(UriPartial.Path).ToLowerInvariant();
            int posicao = url.IndexOf("/acessibilidade/", StringComparison.Ordinal);
            return posicao >= 0 ? url.Substring(0, posicao + 1) : url;
        }
    }

    /// <summary>Sessão atual: consultar, sair e mudar de ano.</summary>
    [RoutePrefix("acessibilidade/sessao")]
    public class SessaoAtualAcessibilidadeController : BaseVozController
    {
        [HttpGet]
        [Route("")]
        public IHttpActionResult GetSessao()
        {
            return Ok(ResultadoOperacao<InfoSessaoVoz>.Ok(Info(Contexto.Ano)));
        }

        [HttpPost]
        [Route("sair")]
        public IHttpActionResult Sair()
        {
            new SessoesVoz().Terminar(Token);
            return Ok(ResultadoOperacao<object>.Ok(null));
        }

        [HttpPost]
        [Route("ano")]
        public IHttpActionResult MudarAno([FromBody] PedidoAno pedido)
        {
            // Fails on a missing body or on a year that PoliticaSessao rejects against the active
            // year. An accepted year is only echoed in the reply; this method doesn't store it in
            // the session.
            if (pedido == null || !PoliticaSessao.AnoValido(pedido.Ano, ContextoVoz.AnoAtivo()))
                return Ok(ResultadoOperacao<InfoSessaoVoz>.Falha("Ano económico inválido."));
            return Ok(ResultadoOperacao<InfoSessaoVoz>.Ok(Info(pedido.Ano)));
        }

        private InfoSessaoVoz Info(int ano)
        {
            return new InfoSessaoVoz { Nome = Contexto.NomeUtilizador, Ano = ano,
                Inovar = Contexto.UtilizadorInovar, Perfis = Contexto.Perfis };
        }
    }
}
