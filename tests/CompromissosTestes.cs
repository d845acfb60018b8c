/*
 * Runs RN, commitment, RDF and budget operations end to end against the seed data. Each write is
 * first sent to its /validar route with the same body, and only then to the route that records it.
 * Values are checked in later reads. Each write carries a fresh Api.Chave() as chaveIdempotencia.
 * When a test resends the same key it expects the stored result back; with a new key the call runs
 * again.
 */
using System.Linq;
using Xunit;

public class CompromissosTestes
{
    [Fact]
    public void RNComEstadoECompromissoDaRN()
    {
        // Supplier 1 and its product 1 come from the seed data.
        Assert.Contains(Api.Valor(Api.Obter("rn/fornecedores")), f => (int)f["id"] == 1);
        Assert.Equal("Resma de papel", (string)Api.Valor(Api.Obter("rn/fornecedores/1/produtos"))[0]["descricao"]);
        var pedido = new { idFornecedor = 1, idProduto = 1, quantidade = 2, descricao = "Papel", chaveIdempotencia = Api.Chave() };
        Api.Valor(Api.Enviar("rn/validar", pedido));
        var rn = Api.Valor(Api.Enviar("rn", pedido));
        int numero = (int)rn["numero"];
        Assert.Equal("pendente", (string)rn["estado"]);
        // Two units were requested, and reading the RN back gives a total value of 9.00.
        Assert.Equal(9.00m, (decimal)Api.Valor(Api.Obter("rn/" + numero))["valor"]);
        Assert.Contains(Api.Valor(Api.Obter("relacoes-necessidades/por-estado?estado=pendente&pagina=1")), r => (int)r["numero"] == numero);

        // A new RN is still pending, so a commitment cannot be made from it yet.
        Api.Falha(Api.Enviar("compromissos/da-rn/validar", new { numeroRN = numero }), "RN desconhecida ou sem requisição por fazer.");
        var estado = new { numero, estado = "aprovada", chaveIdempotencia = Api.Chave() };
        Api.Valor(Api.Enviar("rn/estado/validar", estado));
        // Approving the RN is what makes it appear in the list of RNs waiting for a requisition
        // below.
        Assert.Equal("aprovada", (string)Api.Valor(Api.Enviar("rn/estado", estado))["estado"]);

        Assert.Contains(Api.Valor(Api.Obter("compromissos/fornecedores?texto=papel")), f => (int)f["id"] == 1);
        Assert.Contains(Api.Valor(Api.Obter("compromissos/rn-para-requisicao?fornecedor=1&pagina=1")), r => (int)r["numero"] == numero);
        Api.Valor(Api.Enviar("compromissos/da-rn/validar", new { numeroRN = numero }));
        Assert.Equal(9.00m, (decimal)Api.Valor(Api.Enviar("compromissos/da-rn", new { numeroRN = numero, chaveIdempotencia = Api.Chave() }))["valor"]);
        // This call has a new idempotency key, so it is not a replay; it fails because the RN
        // already has its commitment.
        Api.Falha(Api.Enviar("compromissos/da-rn", new { numeroRN = numero, chaveIdempotencia = Api.Chave() }), "RN desconhecida ou sem requisição por fazer.");
    }

    [Fact]
    public void ValidacaoDaRN()
    {
        // Each call breaks one rule, so each message shows which check rejected the body: zero
        // quantity, unknown supplier, and product 2, which does not belong to supplier 1.
        Api.Falha(Api.Enviar("rn/validar", new { idFornecedor = 1, idProduto = 1, quantidade = 0 }), "Indique a quantidade.");
        Api.Falha(Api.Enviar("rn/validar", new { idFornecedor = -1, idProduto = 1, quantidade = 1 }), "Fornecedor desconhecido.");
        Api.Falha(Api.Enviar("rn/validar", new { idFornecedor = 1, idProduto = 2, quantidade = 1 }), "Produto desconhecido para este fornecedor.");
        Api.Falha(Api.Enviar("rn/estado/validar", new { numero = -1, estado = "aprovada" }), "RN desconhecida.");
        Api.Falha(Api.Obter("rn/-1"), "RN desconhecida.");
    }

    [Fact]
    public void CompromissoSimplificado()
    {
        var pedido = new { idFornecedor = 2, rubrica = "02.02", valor = 30, descricao = "Lanches", chaveIdempotencia = Api.Chave() };
        Api.Valor(Api.Enviar("compromissos/simplificado/validar", pedido));
        int numero = (int)Api.Valor(Api.Enviar("compromissos/simplificado", pedido))["numero"];
        // The same body, with the same chaveIdempotencia, is sent again and gives back the same
        // number, so no second commitment is recorded.
        Assert.Equal(numero, (int)Api.Valor(Api.Enviar("compromissos/simplificado", pedido))["numero"]);
        // A rubric must match a known code, so "09" is refused while "02.02" was accepted.
        Api.Falha(Api.Enviar("compromissos/simplificado/validar", new { idFornecedor = 2, rubrica = "09", valor = 30 }), "Rubrica desconhecida.");
    }

    [Fact]
    public void RDFComTiposEContas()
    {
        Assert.Equal("Fatura de fornecedor", (string)Api.Valor(Api.Obter("compromissos/rdf/lancamentos-tipo?texto=fatura"))[0]["descricao"]);
        var tipo = Api.Valor(Api.Obter("compromissos/rdf/lancamentos-tipo/detalhe?id=1&dataRDF=2026-02-01"));
        // The detail for type 1 on that date lists the accounts 221 and 62, in that order.
        Assert.Equal(new[] { "221", "62" }, tipo["contas"].Select(c => (string)c["codigo"]));
        // dataRDF must be given as yyyy-mm-dd; a day-first date is refused.
        Api.Falha(Api.Obter("compromissos/rdf/lancamentos-tipo/detalhe?id=1&dataRDF=01-02-2026"), "Data inválida (aaaa-mm-dd).");
        Assert.Equal("62", (string)Api.Valor(Api.Obter("compromissos/rdf/contas?numeroCompromisso=1&tipo=despesa"))[0]["codigo"]);
        Assert.Equal("62", (string)Api.Valor(Api.Obter("compromissos/rdf/contas?registo=1"))[0]["codigo"]);
        Api.Falha(Api.Obter("compromissos/rdf/contas?numeroCompromisso=-1"), "Compromisso desconhecido.");

        var rdf = new { numeroCompromisso = 1, idLancamentoTipo = 1, numero = "FT 1", data = "2026-02-01", valor = 5 };
        Api.Valor(Api.Enviar("compromissos/rdf/validar", rdf));
        // The body leaves out the date, and creation still returns a positive id.
        Assert.True((int)Api.Valor(Api.Enviar("compromissos/rdf", new { rdf.numeroCompromisso, rdf.idLancamentoTipo, rdf.numero, valor = 5, chaveIdempotencia = Api.Chave() }))["id"] > 0);
        Api.Falha(Api.Enviar("compromissos/rdf/validar", new { numeroCompromisso = 1, idLancamentoTipo = -1, numero = "FT 1", valor = 5 }), "Tipo de lançamento desconhecido.");
        Api.Falha(Api.Enviar("compromissos/rdf/validar", new { numeroCompromisso = 1, idLancamentoTipo = 1, numero = " ", valor = 5 }), "Indique o número do documento.");
    }

    [Fact]
    public void OrcamentoComFolioEValores()
    {
        // A GUID as the folio code keeps reruns on the same database from clashing.
        string codigo = Api.Chave();
        var folio = new { codigo, descricao = "Receitas próprias", chaveIdempotencia = Api.Chave() };
        Api.Valor(Api.Enviar("orcamento/folio/validar", folio));
        Api.Valor(Api.Enviar("orcamento/folio", folio));
        Assert.Contains(Api.Valor(Api.Obter("orcamento/folios")), f => (string)f["codigo"] == codigo);
        Api.Falha(Api.Enviar("orcamento/folio/validar", new { codigo = "" }), "Indique o código do fólio.");

        // Posts 100 as the initial value and then 25 as a reinforcement, both to rubric 02.01 of
        // the new folio.
        foreach (var tipo in new[] { "inicial", "reforco" })
        {
            var valor = new { folio = codigo, rubrica = "02.01", valor = tipo == "inicial" ? 100 : 25, chaveIdempotencia = Api.Chave() };
            Api.Valor(Api.Enviar("orcamento/" + tipo + "/validar", valor));
            Api.Valor(Api.Enviar("orcamento/" + tipo, valor));
        }
        var rubrica = Api.Valor(Api.Obter("orcamento/rubricas?folio=" + codigo + "&rubrica=02.01"))[0];
        // The two amounts are kept in separate columns of the rubric line, not added together.
        Assert.Equal(100m, (decimal)rubrica["inicial"]);
        Assert.Equal(25m, (decimal)rubrica["reforco"]);
        Api.Falha(Api.Enviar("orcamento/reforco/validar", new { folio = "?", rubrica = "02.01", valor = 1 }), "Fólio desconhecido.");
        Api.Falha(Api.Enviar("orcamento/inicial/validar", new { folio = codigo, rubrica = "09", valor = 1 }), "Rubrica desconhecida.");
        Api.Falha(Api.Enviar("orcamento/inicial/validar", new { folio = codigo, rubrica = "02.01", valor = 0 }), "Indique o valor.");
    }
}
