/*
 * Builds the ContextoOperacao for an authenticated request from the session, the checked year, the
 * client IP and the school id read from configuration. The school id is read again on every
 * access, and the active year is queried per call. A static VerificacaoTemAse is shared by all
 * requests, and each context receives its Obter method rather than a result.
 */
using System;
using System.Configuration;
using System.Web;
using ContabilidadeDAL.Acessibilidade;
using ContabilidadeDAL.DAL;

namespace CybeLio.WebApi.Acessibilidade
{
    /// <summary>Junta escola, ano e utilizador no contexto de cada operação da Voz.</summary>
    public static class ContextoVoz
    {
        public static int IdEscola
        {
            get
            {
                int id;
                // A missing or non-numeric "IDEscola" gives 1; "7" gives 7.
                if (!int.TryParse(ConfigurationManager.AppSettings["IDEscola"], out id))
                    return 1;
                return id;
            }
        }

        public static int AnoAtivo()
        {
            return new TabelasService().GetAnoEconomicoAtivo(IdEscola);
        }

        public static string IpDoPedido()
        {
            // Outside an ASP.NET request there is no HttpContext, so the logged IP is empty.
            if (HttpContext.Current == null) return "";
            return HttpContext.Current.Request.UserHostAddress;
        }

        public static ContextoOperacao Construir(SessaoVoz sessao, int ano, string ip)
        {
            // Profiles go through PermissoesVoz.PerfilAtivo instead of being copied raw. For an
            // Inovar session Acessos is null, and the LogIP name is built from the IP, user and
            // Inovar flag.
            return new ContextoOperacao
            {
                IdEscola = IdEscola,
                Ano = ano,
                IdUtilizador = sessao.IdUtilizador,
                NomeUtilizador = sessao.Utilizador,
                UtilizadorInovar = sessao.Inovar,
                Perfis = PermissoesVoz.PerfilAtivo(sessao.Perfis),
                // O técnico não fica sujeito à configuração de acessos da escola.
                Acessos = sessao.Inovar ? null : ConfiguracaoAcessosVoz.Obter(),
                VerificarTemAse = TemAseDaEscola.Obter,
                LogIP = ContextoOperacao.NomeParaLogs(ip, sessao.Utilizador, sessao.IdUtilizador, sessao.Inovar)
            };
        }

        // A resposta fica guardada durante 10 minutos.
        private static readonly VerificacaoTemAse TemAseDaEscola = new VerificacaoTemAse(
            () => new SaseService().checkTemInovarASE(),
            TimeSpan.FromMinutes(10),
            null);
    }
}
