/*
 * Shared pieces of the voice interface: the result envelope, the operation context, the session
 * rules, the idempotency register, the sign-in attempt limiter and the cached ASE check.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ContabilidadeDAL.Acessibilidade
{
    /// <summary>
    /// Envelope returned by every voice service call. Ok sets Sucesso and Valor and leaves Mensagem
    /// null. Falha sets Mensagem and leaves Valor at default(T). Callers should test Sucesso rather
    /// than Valor, because a success may still carry a null Valor, and ServicoAcess.Guardar depends
    /// on telling these two cases apart.
    /// </summary>
    public class ResultadoOperacao<T>
    {
        public bool Sucesso { get; set; }
        public string Mensagem { get; set; }
        public T Valor { get; set; }

        public static ResultadoOperacao<T> Ok(T valor)
        {
            return new ResultadoOperacao<T> { Sucesso = true, Valor = valor };
        }

        public static ResultadoOperacao<T> Falha(string mensagem)
        {
            return new ResultadoOperacao<T> { Sucesso = false, Mensagem = mensagem };
        }
    }

    /// <summary>
    /// Per-request context. The services use IdEscola and Ano to restrict RN, commitment, folio and
    /// budget queries to one school and year. VerificarTemAse is a delegate, so the check runs only
    /// when it is invoked.
    /// </summary>
    public class ContextoOperacao
    {
        public int IdEscola { get; set; }
        public int Ano { get; set; }
        public int IdUtilizador { get; set; }
        public string NomeUtilizador { get; set; }
        public bool UtilizadorInovar { get; set; }
        public List<string> Perfis { get; set; }
        public ConfiguracaoAcessosVoz Acessos { get; set; }
        public Func<bool> VerificarTemAse { get; set; }
        public string LogIP { get; set; }

        /// <summary>
        /// Builds a log label of the form "ip user (id[, Inovar])". A null ip becomes an empty
        /// string, so the label then starts with a space: (null, "u", 7, true) gives " u (7,
        /// Inovar)".
        /// </summary>
        public static string NomeParaLogs(string ip, string utilizador, int idUtilizador, bool inovar)
        {
            return (ip ?? "") + " " + utilizador + " (" + idUtilizador + (inovar ? ", Inovar" : "") + ")";
        }
    }

    /// <summary>Perfis que a Voz aceita de uma sessão.</summary>
    public static class PermissoesVoz
    {
        /// <summary>
        /// A null list yields an empty list. Blank entries are dropped, and duplicates are removed
        /// keeping the first occurrence and the original order. The comparison is case-sensitive,
        /// so "Admin" and "admin" both stay.
        /// </summary>
        public static List<string> PerfilAtivo(List<string> perfis)
        {
            return (perfis ?? new List<string>()).Where(p => !string.IsNullOrWhiteSpace(p)).Distinct().ToList();
        }
    }

    /// <summary>Acessos da escola à Voz, lidos de appSettings "Acessibilidade:Acessos" (separados por vírgulas).</summary>
    public class ConfiguracaoAcessosVoz
    {
        public List<string> Acessos { get; set; } = new List<string>();

        /// <summary>
        /// Reads the setting on every call, with no caching. A missing key acts as "", which Split
        /// turns into one empty item that the filter removes, so the result is an empty list.
        /// Example: " a, ,b " gives ["a", "b"].
        /// </summary>
        public static ConfiguracaoAcessosVoz Obter()
        {
            string texto = ConfigurationManager.AppSettings["Acessibilidade:Acessos"] ?? "";
            return new ConfiguracaoAcessosVoz
            {
                Acessos = texto.Split(',').Select(a => a.Trim()).Where(a => a != "").ToList()
            };
        }
    }

    /// <summary>Expiração deslizante de 30 minutos, nunca além de 10 horas desde o início.</summary>
    public static class PoliticaSessao
    {
        /// <summary>
        /// Sliding window, added to the current time whenever a session is renewed.
        /// </summary>
        public static readonly TimeSpan Inatividade = TimeSpan.FromMinutes(30);
        /// <summary>
        /// Absolute cap, measured from the session start rather than from the last renewal.
        /// </summary>
        public static readonly TimeSpan DuracaoMaxima = TimeSpan.FromHours(10);

        /// <summary>
        /// Lowercase hex of SHA-256 over the token's UTF-8 bytes, always 64 characters, so the raw
        /// token need not be kept. A null token hashes the same as "".
        /// </summary>
        public static string ResumoToken(string token)
        {
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(token ?? "")).Select(b => b.ToString("x2")));
        }

        /// <summary>
        /// Sliding expiry with no cap. Use the overload that also takes the session start when the
        /// cap must apply.
        /// </summary>
        public static DateTime NovaExpiracao(DateTime agora)
        {
            return agora + Inatividade;
        }

        /// <summary>
        /// Clamps to the cap. Example: a session starting at 09:00 is at its cap at 19:00; at 18:45
        /// the sliding value would be 19:15, so 19:00 is returned.
        /// </summary>
        public static DateTime NovaExpiracao(DateTime agora, DateTime inicio)
        {
            DateTime limite = inicio + DuracaoMaxima;
            DateTime nova = NovaExpiracao(agora);
            return nova < limite ? nova : limite;
        }

        /// <summary>
        /// Inclusive: a request made exactly at expiraEm already counts as expired.
        /// </summary>
        public static bool Expirou(DateTime expiraEm, DateTime agora)
        {
            return agora >= expiraEm;
        }

        /// <summary>
        /// Also inclusive: exactly 10 hours after inicio counts as over the limit.
        /// </summary>
        public static bool UltrapassouDuracaoMaxima(DateTime inicio, DateTime agora)
        {
            return agora - inicio >= DuracaoMaxima;
        }

        /// <summary>Renova quando já passou metade da janela e a nova expiração ainda a alarga.</summary>
        public static bool DeveRenovar(DateTime expiraEm, DateTime agora, DateTime inicio)
        {
            // Half the window is 15 minutes. Example: expiry at 10:20 and now 10:06 leaves 14
            // minutes, and the new expiry 10:36 is later, so the session renews; at 10:04, 16
            // minutes remain, so it does not. The second test stops renewal once the cap is
            // reached, because the clamped expiry would no longer move forward.
            return expiraEm - agora < TimeSpan.FromTicks(Inatividade.Ticks / 2) && NovaExpiracao(agora, inicio) > expiraEm;
        }

        /// <summary>Sem cabeçalho vale o ano ativo; um valor que não seja um ano válido dá null.</summary>
        public static int? AnoDoPedido(string vindo, int anoAtivo)
        {
            // A missing or blank header falls back to the active year. Surrounding whitespace is
            // trimmed before parsing.
            if (string.IsNullOrWhiteSpace(vindo)) return anoAtivo;
            int ano;
            // With active year N, "N-1" gives N-1, while "N+1", "99" and "abc" all give null,
            // which callers can tell apart from a missing header.
            if (!int.TryParse(vindo.Trim(), out ano) || !AnoValido(ano, anoAtivo)) return null;
            return ano;
        }

        /// <summary>Um ano de quatro algarismos que não passe do ano ativo.</summary>
        public static bool AnoValido(int ano, int anoAtivo)
        {
            // The lower bound of 1000 rejects values with fewer than four digits. There is no
            // lower limit relative to the active year, so any earlier year from 1000 on passes.
            return ano >= 1000 && ano <= anoAtivo;
        }
    }

    /// <summary>
    /// Guarda, durante a janela, o primeiro resultado de cada chave que a regra guardar aceite.
    /// Uma chave repetida recebe esse resultado sem nova gravação.
    /// </summary>
    public class RegistoIdempotencia
    {
        /// <summary>
        /// How long a stored result can be reused, counted from when it was stored.
        /// </summary>
        private readonly TimeSpan janela;
        /// <summary>
        /// Clock that can be injected; it defaults to local DateTime.Now.
        /// </summary>
        private readonly Func<DateTime> relogio;
        /// <summary>
        /// Maps key to (time stored, result). The result is stored as object so that one register
        /// can hold results of different T.
        /// </summary>
        private readonly Dictionary<string, Tuple<DateTime, object>> guardados = new Dictionary<string, Tuple<DateTime, object>>();

        public RegistoIdempotencia(TimeSpan janela) : this(janela, null) { }

        public RegistoIdempotencia(TimeSpan janela, Func<DateTime> relogio)
        {
            this.janela = janela;
            this.relogio = relogio ?? (() => DateTime.Now);
        }

        /// <summary>
        /// All the work, including acao, runs under a single lock. Calls on the same instance
        /// therefore run one after another, and one key cannot run its action twice at the same
        /// time.
        /// </summary>
        public ResultadoOperacao<T> Executar<T>(string chave, Func<ResultadoOperacao<T>> acao, Func<ResultadoOperacao<T>, bool> guardar)
        {
            lock (guardados)
            {
                DateTime agora = relogio();
                // Expired entries are purged on every call, before the lookup. The test is strict,
                // so an entry exactly janela old is still reused.
                foreach (var velha in guardados.Where(g => agora - g.Value.Item1 > janela).Select(g => g.Key).ToList())
                    guardados.Remove(velha);

                Tuple<DateTime, object> anterior;
                // A hit stored with a different T is ignored. The action then runs again, and its
                // result may overwrite that entry.
                if (guardados.TryGetValue(chave, out anterior) && anterior.Item2 is ResultadoOperacao<T>)
                    return (ResultadoOperacao<T>)anterior.Item2;

                var resultado = acao();
                // Only results accepted by guardar are stored. With ServicoAcess.Guardar that
                // means successes with a value, so a failed attempt can be retried with the same
                // key. A null result is returned but never stored.
                if (resultado != null && guardar(resultado))
                    guardados[chave] = Tuple.Create(agora, (object)resultado);
                return resultado;
            }
        }
    }

    /// <summary>Bloqueia um nome depois de <c>maximo</c> falhas dentro da janela.</summary>
    public class LimiteTentativas
    {
        /// <summary>
        /// Number of failures within the window at which a name becomes blocked.
        /// </summary>
        private readonly int maximo;
        private readonly TimeSpan janela;
        private readonly Func<DateTime> relogio;
        /// <summary>
        /// Keys are compared ignoring case, so "X" and "x" share one count.
        /// </summary>
        private readonly Dictionary<string, List<DateTime>> falhas = new Dictionary<string, List<DateTime>>(StringComparer.OrdinalIgnoreCase);

        public LimiteTentativas(int maximo, TimeSpan janela, Func<DateTime> relogio = null)
        {
            this.maximo = maximo;
            this.janela = janela;
            this.relogio = relogio ?? (() => DateTime.Now);
        }

        /// <summary>
        /// Failures at least janela old are pruned before counting, so a block lifts by itself as
        /// failures age out. Example: with maximo 5 and a 15-minute window, five failures in the
        /// last 10 minutes block the name; once the oldest reaches 15 minutes it is dropped, 4
        /// remain, and the name is free again. A name never seen is not blocked.
        /// </summary>
        public bool EstaBloqueado(string chave)
        {
            lock (falhas)
            {
                List<DateTime> lista;
                if (!falhas.TryGetValue(chave, out lista)) return false;
                DateTime agora = relogio();
                lista.RemoveAll(f => agora - f >= janela);
                return lista.Count >= maximo;
            }
        }

        /// <summary>
        /// Appends the current time. Lists are pruned only when EstaBloqueado runs, not here.
        /// </summary>
        public void RegistarFalha(string chave)
        {
            lock (falhas)
            {
                List<DateTime> lista;
                if (!falhas.TryGetValue(chave, out lista)) falhas[chave] = lista = new List<DateTime>();
                lista.Add(relogio());
            }
        }

        /// <summary>
        /// One success clears every recorded failure for that name.
        /// </summary>
        public void RegistarSucesso(string chave)
        {
            lock (falhas) falhas.Remove(chave);
        }
    }

    /// <summary>Resposta de uma verificação guardada durante o tempo dado.</summary>
    public class VerificacaoTemAse
    {
        /// <summary>
        /// The check whose answer is cached. The delegate also serves as the lock object.
        /// </summary>
        private readonly Func<bool> verificar;
        private readonly TimeSpan duracao;
        private readonly Func<DateTime> relogio;
        private bool valor;
        /// <summary>
        /// Null until the first read, which forces the first call to run the check.
        /// </summary>
        private DateTime? lidoEm;

        public VerificacaoTemAse(Func<bool> verificar, TimeSpan duracao, Func<DateTime> relogio)
        {
            this.verificar = verificar;
            this.duracao = duracao;
            this.relogio = relogio ?? (() => DateTime.Now);
        }

        /// <summary>
        /// Runs the check on the first call, and again once at least duracao has passed since the
        /// last read; otherwise it returns the cached value. If verificar throws, lidoEm is not
        /// updated, so the next call tries the check again.
        /// </summary>
        public bool Obter()
        {
            lock (verificar)
            {
                DateTime agora = relogio();
                if (lidoEm == null || agora - lidoEm.Value >= duracao)
                {
                    valor = verificar();
                    lidoEm = agora;
                }
                return valor;
            }
        }
    }
}
