/*
 * Opens the accounting database named by the "Contabilidade" connection string (PostgreSQL), and
 * the shared steps of the voice services: read, validate and save inside one transaction.
 */
using System;
using System.Configuration;
using System.Data;
using ContabilidadeDAL.Acessibilidade;
using Npgsql;

namespace ContabilidadeDAL
{
    /// <summary>
    /// Every call to Abrir opens a new connection from the "Contabilidade" connection string.
    /// </summary>
    public static class BaseDados
    {
        /// <summary>
        /// Runs before the first use of BaseDados and sets a process-wide Dapper option, so
        /// snake_case columns such as id_fornecedor map onto properties such as IdFornecedor.
        /// </summary>
        static BaseDados()
        {
            Dapper.DefaultTypeMap.MatchNamesWithUnderscores = true;
        }

        /// <summary>
        /// Returns a connection that is already open, and the caller must dispose it. If the
        /// connection string is missing, the indexer returns null and reading ConnectionString
        /// throws.
        /// </summary>
        public static NpgsqlConnection Abrir()
        {
            var db = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["Contabilidade"].ConnectionString);
            db.Open();
            return db;
        }
    }
}

namespace ContabilidadeDAL.Acessibilidade
{
    /// <summary>Passos comuns dos serviços da Voz; as listas vêm em páginas de 20.</summary>
    public abstract class ServicoAcess
    {
        public const int TamanhoPagina = 20;

        /// <summary>
        /// Pages start at 1, and zero or negative counts as page 1. Example: page 3 skips 40 rows.
        /// </summary>
        protected static int Salto(int pagina)
        {
            return (Math.Max(pagina, 1) - 1) * TamanhoPagina;
        }

        /// <summary>
        /// Wraps the trimmed text in % for a "contains" match. Null or blank text gives "%%", which
        /// matches every non-null value.
        /// </summary>
        protected static string Padrao(string texto)
        {
            return "%" + (texto ?? "").Trim() + "%";
        }

        /// <summary>
        /// Uses one connection for the read only and wraps the value in Ok. Exceptions from the
        /// query propagate to the caller.
        /// </summary>
        protected static ResultadoOperacao<T> Ler<T>(Func<IDbConnection, T> ler)
        {
            using (var db = BaseDados.Abrir())
                return ResultadoOperacao<T>.Ok(ler(db));
        }

        /// <summary>Devolve o pedido quando <paramref name="erro"/> não encontra falha.</summary>
        protected static ResultadoOperacao<TP> Validar<TP>(TP pedido, Func<IDbConnection, string> erro) where TP : class
        {
            // The check runs on its own connection without a transaction. A null message means the
            // request is valid.
            if (pedido == null) return ResultadoOperacao<TP>.Falha("Pedido vazio.");
            using (var db = BaseDados.Abrir())
            {
                string mensagem = erro(db);
                return mensagem == null ? ResultadoOperacao<TP>.Ok(pedido) : ResultadoOperacao<TP>.Falha(mensagem);
            }
        }

        /// <summary>
        /// The check and the write share one connection and one transaction. When the check returns
        /// a message, the using block disposes the transaction without a commit, and an exception
        /// in gravar also leaves it uncommitted.
        /// </summary>
        protected static ResultadoOperacao<T> Gravar<T>(object pedido, Func<IDbConnection, string> erro, Func<IDbConnection, T> gravar)
        {
            if (pedido == null) return ResultadoOperacao<T>.Falha("Pedido vazio.");
            using (var db = BaseDados.Abrir())
            using (var tx = db.BeginTransaction())
            {
                string mensagem = erro(db);
                if (mensagem != null) return ResultadoOperacao<T>.Falha(mensagem);
                T valor = gravar(db);
                tx.Commit();
                return ResultadoOperacao<T>.Ok(valor);
            }
        }

        /// <summary>
        /// Rule used with RegistoIdempotencia: only successes with a non-null value are stored, so
        /// a failed attempt can be repeated with the same key.
        /// </summary>
        public static bool Guardar<T>(ResultadoOperacao<T> resultado)
        {
            return resultado.Sucesso && resultado.Valor != null;
        }
    }
}
