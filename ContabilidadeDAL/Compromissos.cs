/*
 * Needs requests (RN) and their states, commitments from an RN or simplified, RDF supplier
 * documents, and the budget (folios, rubrics, initial and reinforcement values), over the
 * accounting database. Every query is bound to the context's school and year.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Dapper;

namespace ContabilidadeDAL.Acessibilidade
{
    public class Produto
    {
        public int Id { get; set; }
        public string Descricao { get; set; }
        public decimal Preco { get; set; }
    }

    /// <summary>
    /// Row shape of the RN list query; Fornecedor and Produto are names joined from entidade and
    /// produto.
    /// </summary>
    public class RN
    {
        public int Numero { get; set; }
        public int IdFornecedor { get; set; }
        public string Fornecedor { get; set; }
        public string Produto { get; set; }
        public decimal Quantidade { get; set; }
        /// <summary>
        /// Set when the RN is inserted, as the product price times the quantity.
        /// </summary>
        public decimal Valor { get; set; }
        public string Descricao { get; set; }
        public string Estado { get; set; }
        public DateTime Data { get; set; }
    }

    /// <summary>
    /// Input for a new RN; no price is sent, because it is read from produto when saving.
    /// </summary>
    public class PedidoRN
    {
        public int IdFornecedor { get; set; }
        public int IdProduto { get; set; }
        public decimal Quantidade { get; set; }
        public string Descricao { get; set; }
        public string ChaveIdempotencia { get; set; }
    }

    public class PedidoEstadoRN
    {
        public int Numero { get; set; }
        public string Estado { get; set; }
        public string ChaveIdempotencia { get; set; }
    }

    public class RNGravada
    {
        public int Numero { get; set; }
        public string Estado { get; set; }
    }

    public class PedidoCompromissoRN
    {
        public int NumeroRN { get; set; }
        public string ChaveIdempotencia { get; set; }
    }

    public class CompromissoGravado
    {
        public int Numero { get; set; }
        public decimal Valor { get; set; }
    }

    /// <summary>
    /// Commitment without an RN: the rubric and value are given directly.
    /// </summary>
    public class PedidoCompromissoSimplificado
    {
        public int IdFornecedor { get; set; }
        public string Rubrica { get; set; }
        public decimal Valor { get; set; }
        public string Descricao { get; set; }
        public string ChaveIdempotencia { get; set; }
    }

    public class CompromissoSimplificadoGravado
    {
        public int Numero { get; set; }
    }

    public class LancamentoTipo
    {
        public int Id { get; set; }
        public string Descricao { get; set; }
        /// <summary>
        /// Filled only by DetalheLancamentoTipo; rows from LancamentosTipo leave it null.
        /// </summary>
        public List<Conta> Contas { get; set; }
    }

    public class Conta
    {
        public string Codigo { get; set; }
        public string Descricao { get; set; }
        public string Tipo { get; set; }
    }

    public class PedidoRDF
    {
        public int NumeroCompromisso { get; set; }
        public int IdLancamentoTipo { get; set; }
        public string Numero { get; set; }
        /// <summary>
        /// Null means today when the document is saved.
        /// </summary>
        public DateTime? Data { get; set; }
        public decimal Valor { get; set; }
        public string ChaveIdempotencia { get; set; }
    }

    public class RDFGravado
    {
        public int Id { get; set; }
    }

    public class Folio
    {
        public int Id { get; set; }
        public string Codigo { get; set; }
        public string Descricao { get; set; }
    }

    public class RubricaOrcamento
    {
        public string Codigo { get; set; }
        public string Descricao { get; set; }
        /// <summary>
        /// Sums of valor_orcamento rows of type "Inicial"; 0 when there are none.
        /// </summary>
        public decimal Inicial { get; set; }
        public decimal Reforco { get; set; }
    }

    public class PedidoOrcamentoFolio
    {
        public string Codigo { get; set; }
        public string Descricao { get; set; }
        public string ChaveIdempotencia { get; set; }
    }

    public class OrcamentoFolioCriado
    {
        public int Id { get; set; }
    }

    /// <summary>
    /// The member name is stored as text through ToString, and Rubricas filters on exactly
    /// "Inicial" and "Reforco", so renaming a member changes both what is saved and what is summed.
    /// </summary>
    public enum TipoValorOrcamento { Inicial, Reforco }

    public class PedidoValorOrcamento
    {
        public string Folio { get; set; }
        public string Rubrica { get; set; }
        public decimal Valor { get; set; }
        public string ChaveIdempotencia { get; set; }
    }

    public class ValorOrcamentoGravado
    {
        public int Id { get; set; }
    }

    public class RNAcessService : ServicoAcess
    {
        /// <summary>
        /// Shared SELECT ending with the school and year filter plus a trailing space, so callers
        /// append conditions that start with AND.
        /// </summary>
        private const string Lista = "SELECT r.numero, r.id_fornecedor, e.nome AS fornecedor, p.descricao AS produto, r.quantidade, r.valor, r.descricao, r.estado, r.data " +
            "FROM rn r JOIN entidade e ON e.id = r.id_fornecedor JOIN produto p ON p.id = r.id_produto WHERE r.id_escola = @IdEscola AND r.ano = @Ano ";

        /// <summary>
        /// Only rows flagged as suppliers, matched on name or NIF containing the text; there is no
        /// paging and no school filter.
        /// </summary>
        internal static List<Entidade> ListaFornecedores(IDbConnection db, string texto)
        {
            return db.Query<Entidade>("SELECT id, nif, nome FROM entidade WHERE fornecedor AND (nome ILIKE @texto OR nif ILIKE @texto) ORDER BY nome",
                new { texto = Padrao(texto) }).ToList();
        }

        /// <summary>
        /// Merges the caller's filter with school, year and paging parameters. The condition is
        /// concatenated into the SQL, so it must be a fixed fragment, with its values passed
        /// through filtro. Example: page 2 adds LIMIT 20 OFFSET 20.
        /// </summary>
        internal static List<RN> ListaRN(IDbConnection db, ContextoOperacao ctx, string condicao, object filtro, int pagina)
        {
            var parametros = new DynamicParameters(filtro);
            parametros.AddDynamicParams(new { ctx.IdEscola, ctx.Ano, TamanhoPagina, salto = Salto(pagina) });
            return db.Query<RN>(Lista + condicao + " ORDER BY r.numero LIMIT @TamanhoPagina OFFSET @salto", parametros).ToList();
        }

        /// <summary>
        /// Returns null when valid, as every Erro method here does. Chains built with ?? run each
        /// later check only if the earlier ones passed, and return the first message.
        /// </summary>
        internal static string ErroFornecedor(IDbConnection db, int idFornecedor)
        {
            return db.ExecuteScalar<bool>("SELECT EXISTS (SELECT 1 FROM entidade WHERE id = @idFornecedor AND fornecedor)", new { idFornecedor })
                ? null : "Fornecedor desconhecido.";
        }

        public ResultadoOperacao<List<Entidade>> Fornecedores(ContextoOperacao ctx, string texto)
        {
            return Ler(db => ListaFornecedores(db, texto));
        }

        /// <summary>
        /// Filtered only by supplier; an unknown supplier gives an empty list.
        /// </summary>
        public ResultadoOperacao<List<Produto>> Produtos(ContextoOperacao ctx, int idFornecedor)
        {
            return Ler(db => db.Query<Produto>("SELECT id, descricao, preco FROM produto WHERE id_fornecedor = @idFornecedor ORDER BY descricao",
                new { idFornecedor }).ToList());
        }

        public ResultadoOperacao<List<RN>> PorEstado(ContextoOperacao ctx, string estado, int pagina)
        {
            // A null estado lists RNs in any state.
            return Ler(db => ListaRN(db, ctx, "AND (@estado IS NULL OR r.estado = @estado)", new { estado }, pagina));
        }

        public ResultadoOperacao<RN> Obter(ContextoOperacao ctx, int numero)
        {
            using (var db = BaseDados.Abrir())
            {
                // Reuses the list query with page 1, so the lookup by number is still restricted
                // to the context's school and year.
                var rn = ListaRN(db, ctx, "AND r.numero = @numero", new { numero }, 1).FirstOrDefault();
                return rn == null ? ResultadoOperacao<RN>.Falha("RN desconhecida.") : ResultadoOperacao<RN>.Ok(rn);
            }
        }

        public ResultadoOperacao<PedidoRN> Validar(ContextoOperacao ctx, PedidoRN pedido)
        {
            return Validar(pedido, db => Erro(db, pedido));
        }

        public ResultadoOperacao<RNGravada> Gravar(ContextoOperacao ctx, PedidoRN pedido)
        {
            // INSERT … SELECT FROM produto takes the id and price from the product row, and a new
            // RN starts as 'pendente' with today's date. Example: price 2.50 × quantity 4 stores
            // 10.00.
            return Gravar(pedido, db => Erro(db, pedido), db => db.QueryFirst<RNGravada>(
                "INSERT INTO rn (id_escola, ano, id_fornecedor, id_produto, quantidade, valor, descricao, estado, data) " +
                "SELECT @IdEscola, @Ano, @IdFornecedor, id, @Quantidade, preco * @Quantidade, @Descricao, 'pendente', @data FROM produto WHERE id = @IdProduto " +
                "RETURNING numero, estado",
                new { ctx.IdEscola, ctx.Ano, pedido.IdFornecedor, pedido.Quantidade, pedido.Descricao, data = DateTime.Today, pedido.IdProduto }));
        }

        private static string Erro(IDbConnection db, PedidoRN pedido)
        {
            // A zero or negative quantity fails before any query runs.
            if (pedido.Quantidade <= 0) return "Indique a quantidade.";
            // The product must belong to the given supplier, not merely exist.
            return ErroFornecedor(db, pedido.IdFornecedor) ?? (db.ExecuteScalar<bool>(
                "SELECT EXISTS (SELECT 1 FROM produto WHERE id = @IdProduto AND id_fornecedor = @IdFornecedor)", pedido)
                ? null : "Produto desconhecido para este fornecedor.");
        }
    }

    public class RNEstadoAcessService : ServicoAcess
    {
        public ResultadoOperacao<PedidoEstadoRN> Validar(ContextoOperacao ctx, PedidoEstadoRN pedido)
        {
            return Validar(pedido, db => Erro(db, ctx, pedido));
        }

        public ResultadoOperacao<RNGravada> Gravar(ContextoOperacao ctx, PedidoEstadoRN pedido)
        {
            // The state is trimmed before saving; Erro has already rejected a blank one.
            return Gravar(pedido, db => Erro(db, ctx, pedido), db => db.QueryFirst<RNGravada>(
                "UPDATE rn SET estado = @estado WHERE numero = @Numero RETURNING numero, estado", new { estado = pedido.Estado.Trim(), pedido.Numero }));
        }

        private static string Erro(IDbConnection db, ContextoOperacao ctx, PedidoEstadoRN pedido)
        {
            if (string.IsNullOrWhiteSpace(pedido.Estado)) return "Indique o estado.";
            // The RN must belong to the context's school and year.
            return db.ExecuteScalar<bool>("SELECT EXISTS (SELECT 1 FROM rn WHERE numero = @Numero AND id_escola = @IdEscola AND ano = @Ano)",
                new { pedido.Numero, ctx.IdEscola, ctx.Ano }) ? null : "RN desconhecida.";
        }
    }

    public class CompromissosAcessService : ServicoAcess
    {
        /// <summary>RN aprovadas ainda sem compromisso.</summary>
        private const string ParaRequisicao = "AND r.estado = 'aprovada' AND NOT EXISTS (SELECT 1 FROM compromisso c WHERE c.numero_rn = r.numero)";

        public ResultadoOperacao<List<Entidade>> Fornecedores(ContextoOperacao ctx, string texto)
        {
            return Ler(db => RNAcessService.ListaFornecedores(db, texto));
        }

        public ResultadoOperacao<List<RN>> RNParaRequisicao(ContextoOperacao ctx, int fornecedor, int pagina)
        {
            // A supplier of 0 means any supplier.
            return Ler(db => RNAcessService.ListaRN(db, ctx, ParaRequisicao + " AND (@fornecedor = 0 OR r.id_fornecedor = @fornecedor)", new { fornecedor }, pagina));
        }

        public ResultadoOperacao<PedidoCompromissoRN> Validar(ContextoOperacao ctx, PedidoCompromissoRN pedido)
        {
            return Validar(pedido, db => Erro(db, ctx, pedido));
        }

        public ResultadoOperacao<CompromissoGravado> Gravar(ContextoOperacao ctx, PedidoCompromissoRN pedido)
        {
            // Copies school, year, supplier, value and description from the RN into the
            // commitment, dated today. Erro runs just before the insert, in the same transaction.
            return Gravar(pedido, db => Erro(db, ctx, pedido), db => db.QueryFirst<CompromissoGravado>(
                "INSERT INTO compromisso (id_escola, ano, numero_rn, id_fornecedor, valor, descricao, data) " +
                "SELECT id_escola, ano, numero, id_fornecedor, valor, descricao, @data FROM rn WHERE numero = @NumeroRN RETURNING numero, valor",
                new { pedido.NumeroRN, data = DateTime.Today }));
        }

        public static bool GuardarNaIdempotencia(ResultadoOperacao<CompromissoGravado> resultado)
        {
            return Guardar(resultado);
        }

        private static string Erro(IDbConnection db, ContextoOperacao ctx, PedidoCompromissoRN pedido)
        {
            // Reuses the list query, so the RN must also be in the context's school and year.
            return RNAcessService.ListaRN(db, ctx, ParaRequisicao + " AND r.numero = @NumeroRN", new { pedido.NumeroRN }, 1).Any()
                ? null : "RN desconhecida ou sem requisição por fazer.";
        }
    }

    public static class RegrasSimplificado
    {
        public static bool GuardarNaIdempotencia(ResultadoOperacao<CompromissoSimplificadoGravado> resultado)
        {
            return ServicoAcess.Guardar(resultado);
        }
    }

    public class CompromissoSimplificadoAcessService : ServicoAcess
    {
        public ResultadoOperacao<PedidoCompromissoSimplificado> Validar(ContextoOperacao ctx, PedidoCompromissoSimplificado pedido)
        {
            return Validar(pedido, db => Erro(db, pedido));
        }

        public ResultadoOperacao<CompromissoSimplificadoGravado> Gravar(ContextoOperacao ctx, PedidoCompromissoSimplificado pedido)
        {
            // No numero_rn is set; the rubric and value come from the request.
            return Gravar(pedido, db => Erro(db, pedido), db => new CompromissoSimplificadoGravado
            {
                Numero = db.ExecuteScalar<int>("INSERT INTO compromisso (id_escola, ano, id_fornecedor, rubrica, valor, descricao, data) " +
                    "VALUES (@IdEscola, @Ano, @IdFornecedor, @Rubrica, @Valor, @Descricao, @data) RETURNING numero",
                    new { ctx.IdEscola, ctx.Ano, pedido.IdFornecedor, pedido.Rubrica, pedido.Valor, pedido.Descricao, data = DateTime.Today })
            });
        }

        private static string Erro(IDbConnection db, PedidoCompromissoSimplificado pedido)
        {
            // The value must be positive, then the supplier is checked, then the rubric; the
            // rubric table has no school column.
            if (pedido.Valor <= 0) return "Indique o valor.";
            return RNAcessService.ErroFornecedor(db, pedido.IdFornecedor) ?? OrcamentoConsultaAcessService.ErroRubrica(db, pedido.Rubrica);
        }
    }

    public class RDFAcessService : ServicoAcess
    {
        public ResultadoOperacao<List<LancamentoTipo>> LancamentosTipo(ContextoOperacao ctx, string texto, int pagina)
        {
            // Paged like the other lists, matching the text anywhere in the description.
            return Ler(db => db.Query<LancamentoTipo>("SELECT id, descricao FROM lancamento_tipo WHERE descricao ILIKE @texto ORDER BY descricao " +
                "LIMIT @TamanhoPagina OFFSET @salto", new { texto = Padrao(texto), TamanhoPagina, salto = Salto(pagina) }).ToList());
        }

        /// <summary>O tipo com as suas contas; a data do RDF, quando vem, é aaaa-mm-dd.</summary>
        public ResultadoOperacao<LancamentoTipo> DetalheLancamentoTipo(ContextoOperacao ctx, int id, string texto, string dataRDF)
        {
            DateTime data;
            // A blank date is accepted. Otherwise only the exact yyyy-MM-dd layout passes, so a
            // one-digit month or day fails, and this check runs before the database is opened.
            if (!string.IsNullOrWhiteSpace(dataRDF) && !DateTime.TryParseExact(dataRDF.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out data))
                return ResultadoOperacao<LancamentoTipo>.Falha("Data inválida (aaaa-mm-dd).");
            using (var db = BaseDados.Abrir())
            {
                var tipo = db.QueryFirstOrDefault<LancamentoTipo>("SELECT id, descricao FROM lancamento_tipo WHERE id = @id", new { id });
                if (tipo == null) return ResultadoOperacao<LancamentoTipo>.Falha("Tipo de lançamento desconhecido.");
                // Accounts linked to the type, filtered by text on code or description; blank text
                // keeps them all.
                tipo.Contas = db.Query<Conta>("SELECT c.codigo, c.descricao, c.tipo FROM lancamento_tipo_conta l JOIN conta c ON c.codigo = l.conta " +
                    "WHERE l.id_lancamento_tipo = @id AND (c.codigo ILIKE @texto OR c.descricao ILIKE @texto) ORDER BY c.codigo",
                    new { id, texto = Padrao(texto) }).ToList();
                return ResultadoOperacao<LancamentoTipo>.Ok(tipo);
            }
        }

        /// <summary>Contas do tipo dado a partir do registo (posição) pedido, para o compromisso indicado.</summary>
        public ResultadoOperacao<List<Conta>> Contas(ContextoOperacao ctx, int numeroCompromisso, string tipo, string texto, int registo)
        {
            using (var db = BaseDados.Abrir())
            {
                // A commitment number of 0 skips the commitment check.
                if (numeroCompromisso != 0 && ErroCompromisso(db, ctx, numeroCompromisso) != null)
                    return ResultadoOperacao<List<Conta>>.Falha("Compromisso desconhecido.");
                // A null tipo lists all types. registo is a row offset, not a page: 40 starts at
                // the 41st row, and a negative value counts as 0.
                return ResultadoOperacao<List<Conta>>.Ok(db.Query<Conta>("SELECT codigo, descricao, tipo FROM conta WHERE (@tipo IS NULL OR tipo = @tipo) " +
                    "AND (codigo ILIKE @texto OR descricao ILIKE @texto) ORDER BY codigo LIMIT @TamanhoPagina OFFSET @registo",
                    new { tipo, texto = Padrao(texto), TamanhoPagina, registo = Math.Max(registo, 0) }).ToList());
            }
        }

        public ResultadoOperacao<PedidoRDF> Validar(ContextoOperacao ctx, PedidoRDF pedido)
        {
            return Validar(pedido, db => Erro(db, ctx, pedido));
        }

        public ResultadoOperacao<RDFGravado> Gravar(ContextoOperacao ctx, PedidoRDF pedido)
        {
            // Supplier, school and year come from the commitment row; a missing date becomes
            // today.
            return Gravar(pedido, db => Erro(db, ctx, pedido), db => new RDFGravado
            {
                Id = db.ExecuteScalar<int>("INSERT INTO documento_fornecedor (id_escola, ano, id_fornecedor, numero_compromisso, id_lancamento_tipo, numero, data, valor) " +
                    "SELECT id_escola, ano, id_fornecedor, numero, @IdLancamentoTipo, @Numero, @data, @Valor FROM compromisso WHERE numero = @NumeroCompromisso RETURNING id",
                    new { pedido.IdLancamentoTipo, pedido.Numero, data = pedido.Data ?? DateTime.Today, pedido.Valor, pedido.NumeroCompromisso })
            });
        }

        public static bool GuardarNaIdempotencia(ResultadoOperacao<RDFGravado> resultado)
        {
            return Guardar(resultado);
        }

        private static string ErroCompromisso(IDbConnection db, ContextoOperacao ctx, int numero)
        {
            return db.ExecuteScalar<bool>("SELECT EXISTS (SELECT 1 FROM compromisso WHERE numero = @numero AND id_escola = @IdEscola AND ano = @Ano)",
                new { numero, ctx.IdEscola, ctx.Ano }) ? null : "Compromisso desconhecido.";
        }

        private static string Erro(IDbConnection db, ContextoOperacao ctx, PedidoRDF pedido)
        {
            // Cheap field checks come before the database checks: the document number, then the
            // value, then the commitment, then the entry type.
            if (string.IsNullOrWhiteSpace(pedido.Numero)) return "Indique o número do documento.";
            if (pedido.Valor <= 0) return "Indique o valor.";
            return ErroCompromisso(db, ctx, pedido.NumeroCompromisso) ?? (db.ExecuteScalar<bool>(
                "SELECT EXISTS (SELECT 1 FROM lancamento_tipo WHERE id = @IdLancamentoTipo)", pedido) ? null : "Tipo de lançamento desconhecido.");
        }
    }

    public class OrcamentoConsultaAcessService : ServicoAcess
    {
        /// <summary>
        /// Rubrics are global, so the check is not limited to a school or year.
        /// </summary>
        internal static string ErroRubrica(IDbConnection db, string rubrica)
        {
            return db.ExecuteScalar<bool>("SELECT EXISTS (SELECT 1 FROM rubrica WHERE codigo = @rubrica)", new { rubrica }) ? null : "Rubrica desconhecida.";
        }

        /// <summary>
        /// The folio must belong to the context's school and year.
        /// </summary>
        internal static string ErroFolio(IDbConnection db, ContextoOperacao ctx, string folio)
        {
            return db.ExecuteScalar<bool>("SELECT EXISTS (SELECT 1 FROM folio WHERE codigo = @folio AND id_escola = @IdEscola AND ano = @Ano)",
                new { folio, ctx.IdEscola, ctx.Ano }) ? null : "Fólio desconhecido.";
        }

        public ResultadoOperacao<List<Folio>> Folios(ContextoOperacao ctx)
        {
            // ctx itself is the parameter object; Dapper reads its IdEscola and Ano properties.
            return Ler(db => db.Query<Folio>("SELECT id, codigo, descricao FROM folio WHERE id_escola = @IdEscola AND ano = @Ano ORDER BY codigo", ctx).ToList());
        }

        /// <summary>Rubricas começadas pelo código dado, com os valores inicial e de reforço do fólio (ou de todos).</summary>
        public ResultadoOperacao<List<RubricaOrcamento>> Rubricas(ContextoOperacao ctx, string folio, string rubrica)
        {
            // Prefix match: "02" returns every code starting with 02, and blank returns all. The
            // parenthesised inner join inside the LEFT JOIN keeps rubrics with no values in the
            // chosen folios, which then show 0. A null folio sums over every folio of the school
            // and year. LIKE here is case-sensitive, unlike the ILIKE searches.
            return Ler(db => db.Query<RubricaOrcamento>("SELECT r.codigo, r.descricao, " +
                "COALESCE(sum(v.valor) FILTER (WHERE v.tipo = 'Inicial'), 0) AS inicial, COALESCE(sum(v.valor) FILTER (WHERE v.tipo = 'Reforco'), 0) AS reforco " +
                "FROM rubrica r LEFT JOIN (valor_orcamento v JOIN folio f ON f.id = v.id_folio AND f.id_escola = @IdEscola AND f.ano = @Ano AND (@folio IS NULL OR f.codigo = @folio)) " +
                "ON v.rubrica = r.codigo WHERE r.codigo LIKE @rubrica GROUP BY r.codigo, r.descricao ORDER BY r.codigo",
                new { ctx.IdEscola, ctx.Ano, folio, rubrica = (rubrica ?? "").Trim() + "%" }).ToList());
        }
    }

    public class OrcamentoFolioAcessService : ServicoAcess
    {
        public ResultadoOperacao<PedidoOrcamentoFolio> Validar(ContextoOperacao ctx, PedidoOrcamentoFolio pedido)
        {
            return Validar(pedido, db => Erro(pedido));
        }

        public ResultadoOperacao<OrcamentoFolioCriado> Gravar(ContextoOperacao ctx, PedidoOrcamentoFolio pedido)
        {
            return Gravar(pedido, db => Erro(pedido), db => new OrcamentoFolioCriado
            {
                Id = db.ExecuteScalar<int>("INSERT INTO folio (id_escola, ano, codigo, descricao) VALUES (@IdEscola, @Ano, @codigo, @Descricao) RETURNING id",
                    new { ctx.IdEscola, ctx.Ano, codigo = pedido.Codigo.Trim(), pedido.Descricao })
            });
        }

        private static string Erro(PedidoOrcamentoFolio pedido)
        {
            // Needs no database, so the connection passed to Validar and Gravar goes unused here.
            return string.IsNullOrWhiteSpace(pedido.Codigo) ? "Indique o código do fólio." : null;
        }
    }

    public class ValorOrcamentoAcessService : ServicoAcess
    {
        public ResultadoOperacao<PedidoValorOrcamento> Validar(ContextoOperacao ctx, TipoValorOrcamento tipo, PedidoValorOrcamento pedido)
        {
            return Validar(pedido, db => Erro(db, ctx, pedido));
        }

        public ResultadoOperacao<ValorOrcamentoGravado> Gravar(ContextoOperacao ctx, TipoValorOrcamento tipo, PedidoValorOrcamento pedido)
        {
            return Gravar(pedido, db => Erro(db, ctx, pedido), db => new ValorOrcamentoGravado
            {
                Id = db.ExecuteScalar<int>("INSERT INTO valor_orcamento (id_folio, rubrica, tipo, valor, data) SELECT id, @Rubrica, @tipo, @Valor, @data " +
                    "FROM folio WHERE codigo = @Folio AND id_escola = @IdEscola AND ano = @Ano RETURNING id",
                    new { pedido.Rubrica, tipo = tipo.ToString(), pedido.Valor, data = DateTime.Now, pedido.Folio, ctx.IdEscola, ctx.Ano })
            });
        }

        private static string Erro(IDbConnection db, ContextoOperacao ctx, PedidoValorOrcamento pedido)
        {
            // The value must be positive, then the folio is checked, then the rubric.
            if (pedido.Valor <= 0) return "Indique o valor.";
            return OrcamentoConsultaAcessService.ErroFolio(db, ctx, pedido.Folio) ?? OrcamentoConsultaAcessService.ErroRubrica(db, pedido.Rubrica);
        }
    }
}
