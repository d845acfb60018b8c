/*
 * Entities by NIF, authorisation and payment of supplier documents, and receipts, over the
 * accounting database. Every query is bound to the context's school and year.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;

namespace ContabilidadeDAL.Acessibilidade
{
    public class Entidade
    {
        public int Id { get; set; }
        public string Nif { get; set; }
        public string Nome { get; set; }
    }

    /// <summary>
    /// A supplier document as listed by Lista; Fornecedor holds the supplier entity's name, not its
    /// NIF.
    /// </summary>
    public class DocumentoFornecedor
    {
        public int Id { get; set; }
        public string Fornecedor { get; set; }
        public string Numero { get; set; }
        public DateTime Data { get; set; }
        public decimal Valor { get; set; }
    }

    public class PedidoAutorizacao
    {
        public int IdDocumento { get; set; }
        public string ChaveIdempotencia { get; set; }
    }

    public class AutorizacaoGravada
    {
        public int IdDocumento { get; set; }
    }

    public class PedidoPagamento
    {
        public int IdDocumento { get; set; }
        public DateTime? Data { get; set; }
        public string ChaveIdempotencia { get; set; }
    }

    public class PagamentoGravado
    {
        public int IdPagamento { get; set; }
        public int IdDocumento { get; set; }
        public decimal Valor { get; set; }
    }

    public class Recibo
    {
        public int Id { get; set; }
        public string Nif { get; set; }
        public string Entidade { get; set; }
        public DateTime Data { get; set; }
        public decimal Valor { get; set; }
        public string Descricao { get; set; }
    }

    public class PedidoRecibo
    {
        public string Nif { get; set; }
        public DateTime? Data { get; set; }
        public decimal Valor { get; set; }
        public string Descricao { get; set; }
        public string ChaveIdempotencia { get; set; }
    }

    public class PedidoEdicaoRecibo : PedidoRecibo
    {
        public int Id { get; set; }
    }

    public class PedidoApagarRecibo
    {
        public int Id { get; set; }
        public string ChaveIdempotencia { get; set; }
    }

    public class ReciboCriado
    {
        public int Id { get; set; }
    }

    public class ReciboApagado
    {
        public int Id { get; set; }
    }

    /// <summary>
    /// Each null field leaves its condition out of the search, and Pagina starts at 1.
    /// </summary>
    public class FiltroRecibos
    {
        public string Nif { get; set; }
        public DateTime? De { get; set; }
        public DateTime? Ate { get; set; }
        public decimal? ValorMinimo { get; set; }
        public decimal? ValorMaximo { get; set; }
        public int Pagina { get; set; } = 1;
    }

    public class PaginaRecibos
    {
        public int Pagina { get; set; }
        /// <summary>
        /// The count of all matching receipts, not only those on this page.
        /// </summary>
        public int Total { get; set; }
        public List<Recibo> Recibos { get; set; }
    }

    public class EntidadesAcessService : ServicoAcess
    {
        /// <summary>O NIF tem nove algarismos.</summary>
        public ResultadoOperacao<Entidade> PorNif(string nif)
        {
            // Null becomes empty and spaces are trimmed, so " 123456789 " passes while "12345678"
            // or "12345678X" fails the check below.
            nif = (nif ?? "").Trim();
            if (nif.Length != 9 || !nif.All(char.IsDigit))
                return ResultadoOperacao<Entidade>.Falha("O NIF tem de ter nove algarismos.");
            using (var db = BaseDados.Abrir())
            {
                // The lookup is by NIF alone, with no school or year, and QueryFirstOrDefault
                // gives null when nothing matches.
                var entidade = db.QueryFirstOrDefault<Entidade>("SELECT id, nif, nome FROM entidade WHERE nif = @nif", new { nif });
                return entidade == null ? ResultadoOperacao<Entidade>.Falha("Não há entidade com o NIF " + nif + ".")
                    : ResultadoOperacao<Entidade>.Ok(entidade);
            }
        }
    }

    public class AutorizacaoAcessService : ServicoAcess
    {
        /// <summary>
        /// The text ends with a space after the year filter so that callers can append a fragment
        /// that starts with AND.
        /// </summary>
        internal const string Documentos = "SELECT d.id, e.nome AS fornecedor, d.numero, d.data, d.valor FROM documento_fornecedor d " +
            "JOIN entidade e ON e.id = d.id_fornecedor WHERE d.id_escola = @IdEscola AND d.ano = @Ano ";

        /// <summary>
        /// condicao is pasted into the SQL as it stands and must start with AND, as in "AND NOT
        /// d.autorizado". A null fornecedor drops the supplier filter; otherwise the supplier
        /// matches on name through Padrao or on NIF exactly. texto is matched against both the name
        /// and the document number, and ordering by date and then id keeps page boundaries stable
        /// when dates repeat.
        /// </summary>
        internal static List<DocumentoFornecedor> Lista(System.Data.IDbConnection db, ContextoOperacao ctx, string condicao, string fornecedor, string texto, int pagina)
        {
            return db.Query<DocumentoFornecedor>(Documentos + condicao +
                " AND (@fornecedor IS NULL OR e.nome ILIKE @padraoFornecedor OR e.nif = @fornecedor)" +
                " AND (e.nome ILIKE @texto OR d.numero ILIKE @texto) ORDER BY d.data, d.id LIMIT @TamanhoPagina OFFSET @salto",
                new { ctx.IdEscola, ctx.Ano, fornecedor, padraoFornecedor = Padrao(fornecedor), texto = Padrao(texto), TamanhoPagina, salto = Salto(pagina) }).ToList();
        }

        /// <summary>
        /// condicao is selected as one boolean about the row. When no row exists in this school and
        /// year, ExecuteScalar gives null and the result is "Documento desconhecido."; true gives
        /// null (no error) and false gives mensagem. For example, the payment check on an
        /// authorised, already paid document yields false.
        /// </summary>
        internal static string ErroDocumento(System.Data.IDbConnection db, ContextoOperacao ctx, int id, string condicao, string mensagem)
        {
            bool? pode = db.ExecuteScalar<bool?>("SELECT " + condicao + " FROM documento_fornecedor d WHERE d.id = @id AND d.id_escola = @IdEscola AND d.ano = @Ano",
                new { id, ctx.IdEscola, ctx.Ano });
            if (pode == null) return "Documento desconhecido.";
            return pode.Value ? null : mensagem;
        }

        public ResultadoOperacao<List<DocumentoFornecedor>> PorAutorizar(ContextoOperacao ctx, string fornecedor, string texto, int pagina)
        {
            return Ler(db => Lista(db, ctx, "AND NOT d.autorizado", fornecedor, texto, pagina));
        }

        public ResultadoOperacao<PedidoAutorizacao> Validar(ContextoOperacao ctx, PedidoAutorizacao pedido)
        {
            // Validar and Gravar both receive this class's Erro, so both apply one rule: the
            // document exists in the context's school and year and is not yet authorised.
            return Validar(pedido, db => Erro(db, ctx, pedido));
        }

        public ResultadoOperacao<AutorizacaoGravada> Gravar(ContextoOperacao ctx, PedidoAutorizacao pedido)
        {
            return Gravar(pedido, db => Erro(db, ctx, pedido), db =>
            {
                // The UPDATE matches by id alone; the school and year are looked at only in Erro.
                db.Execute("UPDATE documento_fornecedor SET autorizado = true WHERE id = @IdDocumento", pedido);
                return new AutorizacaoGravada { IdDocumento = pedido.IdDocumento };
            });
        }

        public static bool GuardarNaIdempotencia(ResultadoOperacao<AutorizacaoGravada> resultado)
        {
            return Guardar(resultado);
        }

        private static string Erro(System.Data.IDbConnection db, ContextoOperacao ctx, PedidoAutorizacao pedido)
        {
            return ErroDocumento(db, ctx, pedido.IdDocumento, "NOT d.autorizado", "O documento já está autorizado.");
        }
    }

    public class PagamentoAcessService : ServicoAcess
    {
        public ResultadoOperacao<List<DocumentoFornecedor>> PorPagar(ContextoOperacao ctx, string fornecedor, string texto, int pagina)
        {
            // This is the same listing as PorAutorizar, narrowed to documents that are authorised
            // and not yet paid.
            return Ler(db => AutorizacaoAcessService.Lista(db, ctx, "AND d.autorizado AND NOT d.pago", fornecedor, texto, pagina));
        }

        public ResultadoOperacao<PedidoPagamento> Validar(ContextoOperacao ctx, PedidoPagamento pedido)
        {
            return Validar(pedido, db => Erro(db, ctx, pedido));
        }

        public ResultadoOperacao<PagamentoGravado> Gravar(ContextoOperacao ctx, PedidoPagamento pedido)
        {
            return Gravar(pedido, db => Erro(db, ctx, pedido), db =>
            {
                // The document is marked paid first. The insert then reads the same row by id, so
                // the payment's valor is the document's valor and the request carries no amount.
                db.Execute("UPDATE documento_fornecedor SET pago = true WHERE id = @IdDocumento", pedido);
                // QueryFirst throws if the SELECT finds no document with this id, since RETURNING
                // then yields no row.
                return db.QueryFirst<PagamentoGravado>("INSERT INTO pagamento (id_documento, data, valor) SELECT id, @data, valor " +
                    "FROM documento_fornecedor WHERE id = @IdDocumento RETURNING id AS id_pagamento, id_documento, valor",
                    new { pedido.IdDocumento, data = pedido.Data ?? DateTime.Today });
            });
        }

        public static bool GuardarNaIdempotencia(ResultadoOperacao<PagamentoGravado> resultado)
        {
            return Guardar(resultado);
        }

        private static string Erro(System.Data.IDbConnection db, ContextoOperacao ctx, PedidoPagamento pedido)
        {
            // A payment needs an authorised, unpaid document, so a document can only be paid after
            // a Gravar in AutorizacaoAcessService.
            return AutorizacaoAcessService.ErroDocumento(db, ctx, pedido.IdDocumento, "d.autorizado AND NOT d.pago",
                "O documento não está autorizado ou já está pago.");
        }
    }

    public class RecibosAcessService : ServicoAcess
    {
        /// <summary>
        /// The text starts at FROM and ends with a space, so the same scope serves the count, the
        /// page and Obter, with fragments that start with AND appended.
        /// </summary>
        private const string Recibos = "FROM recibo r JOIN entidade e ON e.id = r.id_entidade WHERE r.id_escola = @IdEscola AND r.ano = @Ano ";

        public ResultadoOperacao<PedidoRecibo> Validar(ContextoOperacao ctx, PedidoRecibo pedido)
        {
            return Validar(pedido, db => Erro(db, pedido));
        }

        public ResultadoOperacao<ReciboCriado> Gravar(ContextoOperacao ctx, PedidoRecibo pedido)
        {
            // INSERT ... SELECT takes the entidade id from the trimmed NIF. When no entidade has
            // that NIF, nothing is inserted, RETURNING gives no row and Id reads 0. A null Data
            // becomes today.
            return Gravar(pedido, db => Erro(db, pedido), db => new ReciboCriado
            {
                Id = db.ExecuteScalar<int>("INSERT INTO recibo (id_escola, ano, id_entidade, data, valor, descricao) " +
                    "SELECT @IdEscola, @Ano, id, @data, @Valor, @Descricao FROM entidade WHERE nif = @Nif RETURNING id",
                    new { ctx.IdEscola, ctx.Ano, data = pedido.Data ?? DateTime.Today, pedido.Valor, pedido.Descricao, Nif = pedido.Nif.Trim() })
            });
        }

        public ResultadoOperacao<PaginaRecibos> Pesquisar(ContextoOperacao ctx, FiltroRecibos filtro)
        {
            // A null filter acts as an empty one: every receipt of the school and year, on page 1.
            filtro = filtro ?? new FiltroRecibos();
            // The casts give PostgreSQL a type for each parameter that may be sent as null, which
            // "@x IS NULL" alone cannot infer. Each null field makes its clause true; for example,
            // only ValorMinimo = 50 keeps receipts of 50 or more.
            const string condicao = "AND (@Nif::text IS NULL OR e.nif = @Nif) AND (@De::date IS NULL OR r.data >= @De) AND (@Ate::date IS NULL OR r.data <= @Ate) " +
                "AND (@ValorMinimo::numeric IS NULL OR r.valor >= @ValorMinimo) AND (@ValorMaximo::numeric IS NULL OR r.valor <= @ValorMaximo) ";
            // One parameter object serves both queries, so the count and the page filter the same
            // way.
            var parametros = new { ctx.IdEscola, ctx.Ano, filtro.Nif, filtro.De, filtro.Ate, filtro.ValorMinimo, filtro.ValorMaximo, TamanhoPagina, salto = Salto(filtro.Pagina) };
            // Pagina is reported as at least 1, so 0 or -3 come back as 1, while Salto gets the
            // raw value. Total counts every match, and the list holds one page ordered by date and
            // then id.
            return Ler(db => new PaginaRecibos
            {
                Pagina = Math.Max(filtro.Pagina, 1),
                Total = db.ExecuteScalar<int>("SELECT count(*) " + Recibos + condicao, parametros),
                Recibos = db.Query<Recibo>("SELECT r.id, e.nif, e.nome AS entidade, r.data, r.valor, r.descricao " + Recibos + condicao +
                    "ORDER BY r.data, r.id LIMIT @TamanhoPagina OFFSET @salto", parametros).ToList()
            });
        }

        public ResultadoOperacao<Recibo> Obter(ContextoOperacao ctx, int id)
        {
            using (var db = BaseDados.Abrir())
            {
                // This uses the same columns and school-and-year scope as Pesquisar, plus the id,
                // so a receipt of another school or year reads as unknown.
                var recibo = db.QueryFirstOrDefault<Recibo>("SELECT r.id, e.nif, e.nome AS entidade, r.data, r.valor, r.descricao " + Recibos + "AND r.id = @id",
                    new { ctx.IdEscola, ctx.Ano, id });
                return recibo == null ? ResultadoOperacao<Recibo>.Falha("Recibo desconhecido.") : ResultadoOperacao<Recibo>.Ok(recibo);
            }
        }

        public ResultadoOperacao<PedidoEdicaoRecibo> ValidarEdicao(ContextoOperacao ctx, PedidoEdicaoRecibo pedido)
        {
            // ErroRecibo runs first, and ?? calls Erro only when it gives null, so an unknown id
            // reports "Recibo desconhecido." before any NIF or value check.
            return Validar(pedido, db => ErroRecibo(db, ctx, pedido.Id) ?? Erro(db, pedido));
        }

        public ResultadoOperacao<ReciboCriado> GravarEdicao(ContextoOperacao ctx, PedidoEdicaoRecibo pedido)
        {
            return Gravar(pedido, db => ErroRecibo(db, ctx, pedido.Id) ?? Erro(db, pedido), db =>
            {
                // The UPDATE matches by id alone, with the scope left to ErroRecibo. The entidade
                // comes from the trimmed NIF by subquery, and COALESCE keeps the stored date when
                // Data is null, unlike creation, which uses today.
                db.Execute("UPDATE recibo SET id_entidade = (SELECT id FROM entidade WHERE nif = @Nif), data = COALESCE(@Data, data), " +
                    "valor = @Valor, descricao = @Descricao WHERE id = @Id",
                    new { Nif = pedido.Nif.Trim(), pedido.Data, pedido.Valor, pedido.Descricao, pedido.Id });
                return new ReciboCriado { Id = pedido.Id };
            });
        }

        public ResultadoOperacao<PedidoApagarRecibo> ValidarApagar(ContextoOperacao ctx, PedidoApagarRecibo pedido)
        {
            return Validar(pedido, db => ErroRecibo(db, ctx, pedido.Id));
        }

        public ResultadoOperacao<ReciboApagado> Apagar(ContextoOperacao ctx, PedidoApagarRecibo pedido)
        {
            return Gravar(pedido, db => ErroRecibo(db, ctx, pedido.Id), db =>
            {
                // The DELETE matches by id alone; the school and year are checked only in
                // ErroRecibo.
                db.Execute("DELETE FROM recibo WHERE id = @Id", pedido);
                return new ReciboApagado { Id = pedido.Id };
            });
        }

        private static string ErroRecibo(System.Data.IDbConnection db, ContextoOperacao ctx, int id)
        {
            // EXISTS always returns a boolean, so this gives either null (no error) or the
            // message, never a database null.
            return db.ExecuteScalar<bool>("SELECT EXISTS (SELECT 1 FROM recibo WHERE id = @id AND id_escola = @IdEscola AND ano = @Ano)",
                new { id, ctx.IdEscola, ctx.Ano }) ? null : "Recibo desconhecido.";
        }

        /// <summary>
        /// The checks run in order: a blank NIF, then a value of 0 or less (0 and -5 both fail),
        /// then whether an entidade has the trimmed NIF. Unlike PorNif, the NIF's length and digits
        /// are not checked here.
        /// </summary>
        private static string Erro(System.Data.IDbConnection db, PedidoRecibo pedido)
        {
            if (string.IsNullOrWhiteSpace(pedido.Nif)) return "Indique o NIF da entidade.";
            if (pedido.Valor <= 0) return "Indique o valor do recibo.";
            return db.ExecuteScalar<bool>("SELECT EXISTS (SELECT 1 FROM entidade WHERE nif = @nif)", new { nif = pedido.Nif.Trim() })
                ? null : "Não há entidade com o NIF " + pedido.Nif.Trim() + ".";
        }
    }
}
