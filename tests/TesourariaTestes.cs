/*
 * Tests treasury routes: finding an entity by NIF, authorizing and paying a supplier document, and
 * the full life of a receipt. A document must be authorized before it can be paid, and it can be
 * paid only once. Each of these steps is checked with a failure message before and after. Values
 * that must be unique come from Api.Chave(), so runs do not depend on earlier data.
 */
using System;
using Newtonsoft.Json.Linq;
using Xunit;

public class TesourariaTestes
{
    /// <summary>Um documento novo de fornecedor, lançado por RDF sobre o compromisso da semente.</summary>
    internal static int NovoDocumento()
    {
        // Each call makes a separate document of 12.30 on seed commitment 1, with a document
        // number that is new each time.
        return (int)Api.Valor(Api.Enviar("compromissos/rdf", new { numeroCompromisso = 1, idLancamentoTipo = 1, numero = "FT " + Api.Chave(),
            valor = 12.30, chaveIdempotencia = Api.Chave() }))["id"];
    }

    [Fact]
    public void EntidadePorNif()
    {
        Assert.Equal("Papelaria Central", (string)Api.Valor(Api.Obter("entidades/por-nif/500000000"))["nome"]);
        // The NIF can be given in the path or in the body; the body value is trimmed first.
        Assert.Equal("Cantina Lda", (string)Api.Valor(Api.Enviar("entidades/por-nif", new { nif = " 501000000 " }))["nome"]);
        Api.Falha(Api.Obter("entidades/por-nif/12345"), "O NIF tem de ter nove algarismos.");
        Api.Falha(Api.Enviar("entidades/por-nif", new { nif = "999999999" }), "Não há entidade com o NIF 999999999.");
    }

    [Fact]
    public void AutorizarEPagarUmDocumento()
    {
        int id = NovoDocumento();
        Assert.Contains(Api.Valor(Api.Obter("pagamentos/autorizacao/pendentes?texto=FT&pagina=1")), d => (int)d["id"] == id);
        // Payment is refused until the document has been authorized.
        Api.Falha(Api.Enviar("pagamentos/validar", new { idDocumento = id }), "O documento não está autorizado ou já está pago.");
        Api.Valor(Api.Enviar("pagamentos/autorizacao/validar", new { idDocumento = id }));
        string chave = Api.Chave();
        Assert.Equal(id, (int)Api.Valor(Api.Enviar("pagamentos/autorizacao", new { idDocumento = id, chaveIdempotencia = chave }))["idDocumento"]);
        // The same key is resent, so the stored authorization comes back as a success instead of
        // the "already authorized" error checked next.
        Api.Valor(Api.Enviar("pagamentos/autorizacao", new { idDocumento = id, chaveIdempotencia = chave }));
        Api.Falha(Api.Enviar("pagamentos/autorizacao/validar", new { idDocumento = id }), "O documento já está autorizado.");

        Assert.Contains(Api.Valor(Api.Obter("pagamentos/pendentes")), d => (int)d["id"] == id);
        Api.Valor(Api.Enviar("pagamentos/validar", new { idDocumento = id }));
        var pagamento = Api.Valor(Api.Enviar("pagamentos", new { idDocumento = id, data = "2026-02-01", chaveIdempotencia = Api.Chave() }));
        Assert.Equal(12.30m, (decimal)pagamento["valor"]);
        // The paid document can no longer be paid, even with a new key.
        Api.Falha(Api.Enviar("pagamentos", new { idDocumento = id, chaveIdempotencia = Api.Chave() }), "O documento não está autorizado ou já está pago.");
        Api.Falha(Api.Enviar("pagamentos/autorizacao/validar", new { idDocumento = -1 }), "Documento desconhecido.");
        // A write without chaveIdempotencia is refused with this message.
        Api.Falha(Api.Enviar("pagamentos", new { idDocumento = id }), "Pedido sem identificador.");
    }

    [Fact]
    public void CriarProcurarEditarEApagarUmRecibo()
    {
        string descricao = Api.Chave();
        var recibo = new { nif = "500000000", data = "2026-03-04", valor = 17.5, descricao, chaveIdempotencia = Api.Chave() };
        Api.Valor(Api.Enviar("recibos/validar", recibo));
        int id = (int)Api.Valor(Api.Enviar("recibos", recibo))["id"];
        // Posting the same receipt again with its key returns the same id, so no duplicate is
        // created.
        Assert.Equal(id, (int)Api.Valor(Api.Enviar("recibos", recibo))["id"]);

        var pagina = Api.Valor(Api.Obter("recibos?nif=500000000&de=2026-03-04&ate=2026-03-04&valorMinimo=17.5&valorMaximo=17.5"));
        Assert.Single(pagina["recibos"], r => (string)r["descricao"] == descricao);
        // The NIF filter alone excludes the receipt, since the other filters are the same.
        Assert.Empty(Api.Valor(Api.Obter("recibos?nif=501000000&de=2026-03-04&ate=2026-03-04"))["recibos"]);
        Assert.Equal(descricao, (string)Api.Valor(Api.Obter("recibos/" + id))["descricao"]);

        var edicao = new { id, nif = "501000000", valor = 20, descricao = "editado", chaveIdempotencia = Api.Chave() };
        Api.Valor(Api.Enviar("recibos/editar/validar", edicao));
        Api.Valor(Api.Enviar("recibos/editar", edicao));
        var editado = Api.Valor(Api.Obter("recibos/" + id));
        Assert.Equal("Cantina Lda", (string)editado["entidade"]);
        Assert.Equal(20m, (decimal)editado["valor"]);
        // The edit body leaves out the date, and the receipt keeps 2026-03-04 while its entity
        // follows the new NIF.
        Assert.Equal(new DateTime(2026, 3, 4), (DateTime)editado["data"]);

        Api.Valor(Api.Enviar("recibos/apagar/validar", new { id }));
        Api.Valor(Api.Enviar("recibos/apagar", new { id, chaveIdempotencia = Api.Chave() }));
        Api.Falha(Api.Obter("recibos/" + id), "Recibo desconhecido.");
        Api.Falha(Api.Enviar("recibos/apagar/validar", new { id }), "Recibo desconhecido.");
    }

    [Fact]
    public void ValidacaoDoRecibo()
    {
        // A blank NIF, a zero value and an unknown NIF are each refused before any receipt is
        // written.
        Api.Falha(Api.Enviar("recibos/validar", new { nif = " ", valor = 1 }), "Indique o NIF da entidade.");
        Api.Falha(Api.Enviar("recibos/validar", new { nif = "500000000", valor = 0 }), "Indique o valor do recibo.");
        Api.Falha(Api.Enviar("recibos/validar", new { nif = "999999999", valor = 1 }), "Não há entidade com o NIF 999999999.");
        Api.Falha(Api.Enviar("recibos/editar/validar", new { id = -1, nif = "500000000", valor = 1 }), "Recibo desconhecido.");
    }
}
