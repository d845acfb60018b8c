/*
 * Signs a voice user in and opens a session. The trimmed name is checked against a failure limiter
 * first. InovarLoginManager is then asked to validate the user for the modern accounting app
 * without a password, and only if it refuses is the password checked with InovarMembership and the
 * user's roles loaded. Success creates a SessoesVoz session, writes an entry log tagged (voz), and
 * returns the token, name and active year.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ContabilidadeDAL.DAL;
using ContabilidadeDAL;
using ContabilidadeDAL.Acessibilidade;
using InovarServices;
using InovarMais.Core.Ext;
using InovarMais.Core.Shared;
using System.Web;
using System.Web.Security;
using System.Web.SessionState;

namespace CybeLio.WebApi.Acessibilidade
{
    /// <summary>Pedido de entrada.</summary>
    public class PedidoEntrada
    {
        public string Utilizador { get; set; }
        public string Senha { get; set; }
    }

    /// <summary>Autenticação da voz: valida o utilizador e cria uma sessão.</summary>
    public static class AutenticacaoVoz
    {
        /// <summary>
        /// Built with 5 and five minutes, which matches the wait named in the blocked message. It
        /// is keyed by the trimmed user name.
        /// </summary>
        private static readonly LimiteTentativas Tentativas = new LimiteTentativas(5, TimeSpan.FromMinutes(5));

        public static ResultadoOperacao<DadosSessaoVoz> Entrar(string utilizador, string senha, string ip, string urlBase)
        {
            utilizador = (utilizador ?? "").Trim();
            if (utilizador == "")
                return ResultadoOperacao<DadosSessaoVoz>.Falha("Indique o utilizador.");
            // Checked before any validation, so a blocked name gets no password check, even with a
            // correct password.
            if (Tentativas.EstaBloqueado(utilizador))
                return ResultadoOperacao<DadosSessaoVoz>.Falha("Demasiadas tentativas falhadas. Tente daqui a 5 minutos.");

            string nomeEscola = new EscolaService().GetValoresDTODadosEscola(ContextoVoz.IdEscola, ip).NomeEscola;
            InovarLoginManager.ValidationStatus vs = InovarLoginManager.Validate(
                utilizador, AppItem.ContabilidadeModerna, urlBase, nomeEscola);

            string nomeFinal;
            List<string> perfis;
            // Users accepted by InovarLoginManager take its UserName and an empty role list, and
            // the password is ignored on this path.
            if (vs.Valid)
            {
                nomeFinal = vs.UserName;
                perfis = new List<string>();
            }
            else
            {
                if (string.IsNullOrEmpty(senha) || !InovarMembership.ValidateUser(utilizador, senha))
                {
                    Tentativas.RegistarFalha(utilizador);
                    return ResultadoOperacao<DadosSessaoVoz>.Falha("Utilizador ou senha inválidos.");
                }
                nomeFinal = utilizador;
                perfis = Roles.GetRolesForUser(utilizador).ToList();
                // A correct password with no roles fails without recording a failed attempt.
                if (perfis.Count == 0)
                    return ResultadoOperacao<DadosSessaoVoz>.Falha("Não tem perfis de utilizador nesta aplicação.");
            }

            Tentativas.RegistarSucesso(utilizador);
            int pkUtilizador = InovarMembership.GetPkUtilizador(nomeFinal);
            SessaoVoz sessao = new SessoesVoz().Criar(pkUtilizador, nomeFinal, ip, vs.Valid, perfis);

            new GestaoAcessosContabilidade().GravaRegistoEntradaUtilizador(pkUtilizador, nomeFinal + " (voz)", ip);

            return ResultadoOperacao<DadosSessaoVoz>.Ok(new DadosSessaoVoz
            {
                Token = sessao.Token,
                Nome = nomeFinal,
                Ano = ContextoVoz.AnoAtivo(),
                Inovar = vs.Valid
            });
        }
    }
}
