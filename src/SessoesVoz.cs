/*
 * Creates, checks and deletes sessions in the shared ApiUserSession table, always filtered by this
 * Scope. Criar makes a random token, stores only its ResumoToken and returns the raw token. Obter
 * looks rows up by that summary, rejects expired or too-long sessions and saves a later expiry
 * when DeveRenovar says so; Terminar deletes the row. Each call opens its own connection. The
 * Inovar flag travels as a marker inside Roles: Criar adds it and ParaSessao removes it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using ContabilidadeDAL.Acessibilidade;
using LorroTix;
using ServiceStack.OrmLite;

namespace CybeLio.WebApi.Acessibilidade
{
    /// <summary>
    /// As sessões da Voz ficam na mesma tabela das outras, com <c>Scope</c> "ContabilidadeVoz".
    /// </summary>
    public class SessoesVoz
    {
        /// <summary>
        /// Rows with any other Scope never match Procurar, even with the same token summary.
        /// </summary>
        public const string Scope = "ContabilidadeVoz";

        /// <summary>
        /// O Inovar entra como ele próprio.
        /// O utilizador Inovar não vale perfil de ninguém da escola. Por isso o perfil técnico
        /// é marcado aqui à parte, entre os perfis guardados, e nunca aparece nos perfis visíveis.
        /// </summary>
        public const string PerfilInovar = "__voz:inovar";

        /// <summary>
        /// perfis must not be null, because LINQ Where throws on a null source.
        /// </summary>
        public SessaoVoz Criar(int idUtilizador, string utilizador, string ip, bool inovar, IEnumerable<string> perfis)
        {
            DateTime agora = DateTime.Now;
            // The marker is removed from the input first, so only inovar == true can add it, and
            // it is never stored twice.
            var lista = perfis.Where(p => p != PerfilInovar).ToList();
            if (inovar) lista.Add(PerfilInovar);

            string texto = ip ?? "";
            // A null IP is stored as empty, and a 60-character value keeps its first 50.
            if (texto.Length > 50) texto = texto.Substring(0, 50);

            // The "N" format gives 32 hex digits without hyphens. This raw value is returned to
            // the caller and never stored.
            string cartao = Guid.NewGuid().ToString("N");
            var registo = new LorroTix.IdentOrmModel.ApiUserSession
            {
                UserId = idUtilizador,
                UserName = utilizador,
                IP = texto,
                Scope = Scope,
                Start = agora,
                // Na tabela vai só o resumo do cartão.
                Token = PoliticaSessao.ResumoToken(cartao),
                RefreshToken = PoliticaSessao.ResumoToken(Guid.NewGuid().ToString("N")),
                ExpiresAt = PoliticaSessao.NovaExpiracao(agora),
                SessionId = Guid.NewGuid().ToString("N"),
                Roles = lista
            };

            using (var db = IdentDataConnection.DBFactory.OpenDbConnection())
                db.Save(registo, utilizador);

            // The SessaoVoz carries the raw cartao, not the stored summary.
            return ParaSessao(registo, cartao);
        }

        public SessaoVoz Obter(string token)
        {
            // A blank token returns null without opening a connection.
            if (string.IsNullOrWhiteSpace(token)) return null;

            using (var db = IdentDataConnection.DBFactory.OpenDbConnection())
            {
                var registo = Procurar(db, token);
                if (registo == null) return null;

                DateTime agora = DateTime.Now;
                // A session failing either check returns null, but its row is left in the table.
                if (PoliticaSessao.Expirou(registo.ExpiresAt, agora) ||
                    PoliticaSessao.UltrapassouDuracaoMaxima(registo.Start, agora))
                    return null;

                // Renova a expiração deslizante sem mexer no Start fixo.
                if (PoliticaSessao.DeveRenovar(registo.ExpiresAt, agora, registo.Start))
                {
                    // Start is passed along with now, unlike the overload Criar uses.
                    registo.ExpiresAt = PoliticaSessao.NovaExpiracao(agora, registo.Start);
                    db.Save(registo, registo.UserName);
                }

                // The caller's raw token is returned, since the table holds only its summary.
                return ParaSessao(registo, token);
            }
        }

        public void Terminar(string token)
        {
            if (string.IsNullOrWhiteSpace(token)) return;

            using (var db = IdentDataConnection.DBFactory.OpenDbConnection())
            {
                var registo = Procurar(db, token);
                // An unknown token is silently ignored.
                if (registo != null) db.DeleteById<LorroTix.IdentOrmModel.ApiUserSession>(registo.Id);
            }
        }

        private static LorroTix.IdentOrmModel.ApiUserSession Procurar(IDbConnection db, string token)
        {
            // Matches on both the summary and the Scope. No row gives null, and duplicates yield
            // the first.
            return db.Where<LorroTix.IdentOrmModel.ApiUserSession>(new
            {
                Token = PoliticaSessao.ResumoToken(token),
                Scope = Scope
            }).FirstOrDefault();
        }

        private static SessaoVoz ParaSessao(LorroTix.IdentOrmModel.ApiUserSession r, string token)
        {
            // Null Roles counts as empty, so the session is not Inovar and has no profiles.
            var perfis = r.Roles ?? new List<string>();
            return new SessaoVoz
            {
                IdUtilizador = r.UserId,
                Utilizador = r.UserName,
                Token = token,
                Inovar = perfis.Contains(PerfilInovar),
                // Os perfis visíveis, sem a marca do técnico.
                Perfis = perfis.Where(p => p != PerfilInovar).ToList()
            };
        }
    }
}
