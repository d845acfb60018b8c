/*
 * Covers sessions through HTTP: the version route and its on/off setting, login counted in
 * registo_entrada, logout, lockout after failed logins, the year header and the 500 from the
 * exception filter. The remaining tests call PoliticaSessao, RegistoIdempotencia and
 * LimiteTentativas directly. The last two receive a clock lambda that reads a local variable, so
 * moving that variable forward moves their time.
 */
using System;
using System.Net;
using System.Net.Http;
using CybeLio.WebApi.Acessibilidade;
using ContabilidadeDAL;
using ContabilidadeDAL.Acessibilidade;
using Dapper;
using Xunit;

public class SessaoTestes
{
    [Fact]
    public void VersaoEInterruptorAtivo()
    {
        Assert.Equal("{\"versao\":7}", Api.Cliente.GetStringAsync("versao").Result);
        Api.Definir("Acessibilidade:Ativo", "false");
        try
        {
            // With the setting off the route answers 404; the finally block turns it back on for
            // the other tests.
            Assert.Equal(HttpStatusCode.NotFound, Api.Pedido(HttpMethod.Get, "versao").StatusCode);
        }
        finally
        {
            Api.Definir("Acessibilidade:Ativo", "true");
        }
    }

    [Fact]
    public void EntrarConsultarESair()
    {
        // Counts login records straight in the database, so the test can see that one successful
        // login adds exactly one row.
        Func<long> entradas = () => { using (var db = BaseDados.Abrir()) return db.ExecuteScalar<long>("SELECT count(*) FROM registo_entrada"); };
        Assert.NotNull(Api.Token); // a Api já entrou uma vez ao iniciar-se
        long antes = entradas();
        var dados = Api.Valor(Api.Ler(Api.Pedido(HttpMethod.Post, "sessao/entrar", new { utilizador = "tesoureiro", senha = "senha" })));
        string token = (string)dados["token"];
        Assert.Equal(antes + 1, entradas());
        var sessao = Api.Valor(Api.Ler(Api.Pedido(HttpMethod.Get, "sessao", null, token)));
        Assert.Equal("tesoureiro", (string)sessao["nome"]);
        Assert.Equal(2026, (int)sessao["ano"]);
        Api.Valor(Api.Ler(Api.Pedido(HttpMethod.Post, "sessao/sair", null, token)));
        // After logout the old token is refused, and a request with no token at all is also 401.
        Assert.Equal(HttpStatusCode.Unauthorized, Api.Pedido(HttpMethod.Get, "sessao", null, token).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, Api.Pedido(HttpMethod.Get, "sessao").StatusCode);
    }

    [Fact]
    public void EntrarRecusadoEBloqueado()
    {
        Api.Falha(Api.Ler(Api.Pedido(HttpMethod.Post, "sessao/entrar", new { utilizador = "", senha = "x" })), "Indique o utilizador.");
        // A random user name starts with no failed attempts. The five wrong logins fill the limit,
        // and the sixth is refused by the lockout even before the password is checked.
        string nome = "u" + Guid.NewGuid().ToString("N");
        for (int i = 0; i < 5; i++)
            Api.Falha(Api.Ler(Api.Pedido(HttpMethod.Post, "sessao/entrar", new { utilizador = nome, senha = "x" })), "Utilizador ou senha inválidos.");
        Api.Falha(Api.Ler(Api.Pedido(HttpMethod.Post, "sessao/entrar", new { utilizador = nome, senha = "x" })),
            "Demasiadas tentativas falhadas. Tente daqui a 5 minutos.");
    }

    [Fact]
    public void MudarAno()
    {
        Assert.Equal(2025, (int)Api.Valor(Api.Enviar("sessao/ano", new { ano = 2025 }))["ano"]);
        Assert.Equal(2025, (int)Api.Valor(Api.Ler(Api.Pedido(HttpMethod.Get, "sessao", null, Api.Token, "2025")))["ano"]);
        Api.Falha(Api.Enviar("sessao/ano", new { ano = 2027 }), "Ano económico inválido.");
        // A non-numeric X-Ano is rejected at HTTP level with 400, not with a failure envelope.
        Assert.Equal(HttpStatusCode.BadRequest, Api.Pedido(HttpMethod.Get, "sessao", null, Api.Token, "ano").StatusCode);
    }

    [Fact]
    public void ExcecaoDa500()
    {
        var resposta = Api.Pedido(HttpMethod.Get, "teste/erro", null, Api.Token);
        Assert.Equal(HttpStatusCode.InternalServerError, resposta.StatusCode);
        Assert.Contains(FiltroExcecoesAcessibilidade.MensagemErro, resposta.Content.ReadAsStringAsync().Result);
    }

    [Fact]
    public void PoliticaSessaoRegras()
    {
        var inicio = new DateTime(2026, 3, 1, 8, 0, 0);
        Assert.Equal(2026, PoliticaSessao.AnoDoPedido(null, 2026));
        // The header is trimmed; a year after the current one, or a three-digit value, gives null.
        Assert.Equal(2024, PoliticaSessao.AnoDoPedido(" 2024 ", 2026));
        Assert.Null(PoliticaSessao.AnoDoPedido("2027", 2026));
        Assert.Null(PoliticaSessao.AnoDoPedido("999", 2026));
        // With a 30-minute expiry, renewal is refused 10 minutes in but allowed 20 minutes in.
        Assert.False(PoliticaSessao.DeveRenovar(inicio.AddMinutes(30), inicio.AddMinutes(10), inicio));
        Assert.True(PoliticaSessao.DeveRenovar(inicio.AddMinutes(30), inicio.AddMinutes(20), inicio));
        // Extending from 9h50 would go past 10 hours from the start, so the new expiry is capped
        // at exactly 10 hours.
        Assert.Equal(inicio.AddHours(10), PoliticaSessao.NovaExpiracao(inicio.AddHours(9).AddMinutes(50), inicio));
        Assert.False(PoliticaSessao.DeveRenovar(inicio.AddHours(10), inicio.AddHours(9).AddMinutes(50), inicio));
        // Expiry and the maximum length both count the boundary itself: equal times are already
        // expired, and exactly 10 hours is already over the limit.
        Assert.True(PoliticaSessao.Expirou(inicio, inicio));
        Assert.True(PoliticaSessao.UltrapassouDuracaoMaxima(inicio, inicio.AddHours(10)));
    }

    [Fact]
    public void IdempotenciaGuardaSoSucessosDentroDaJanela()
    {
        var agora = new DateTime(2026, 3, 1);
        var registo = new RegistoIdempotencia(TimeSpan.FromMinutes(10), () => agora);
        int gravacoes = 0;
        Func<ResultadoOperacao<int>> gravar = () => ResultadoOperacao<int>.Ok(++gravacoes);
        // Key "a" runs gravar once; the replay returns the stored 1 without calling it again, and
        // key "b" runs it, giving 2.
        Assert.Equal(1, registo.Executar("a", gravar, r => r.Sucesso).Valor);
        Assert.Equal(1, registo.Executar("a", gravar, r => r.Sucesso).Valor);
        Assert.Equal(2, registo.Executar("b", gravar, r => r.Sucesso).Valor);
        agora = agora.AddMinutes(11);
        // After 11 minutes the 10-minute window for "a" has passed, so gravar runs again and gives
        // 3.
        Assert.Equal(3, registo.Executar("a", gravar, r => r.Sucesso).Valor);
        registo.Executar("c", () => ResultadoOperacao<int>.Falha("não"), r => r.Sucesso);
        // The failed result for "c" was not kept because the predicate rejected it, so this call
        // runs gravar and gives 4.
        Assert.Equal(4, registo.Executar("c", gravar, r => r.Sucesso).Valor);
    }

    [Fact]
    public void LimiteDeTentativas()
    {
        var agora = new DateTime(2026, 3, 1);
        var limite = new LimiteTentativas(5, TimeSpan.FromMinutes(5), () => agora);
        for (int i = 0; i < 4; i++) limite.RegistarFalha("Ana");
        // Names are compared without case, so "Ana", "ana" and "ANA" share one count; four
        // failures leave the user free, and the fifth blocks.
        Assert.False(limite.EstaBloqueado("ana"));
        limite.RegistarFalha("ana");
        Assert.True(limite.EstaBloqueado("ANA"));
        agora = agora.AddMinutes(5);
        // The block ends exactly 5 minutes after it began.
        Assert.False(limite.EstaBloqueado("ana"));
        for (int i = 0; i < 5; i++) limite.RegistarFalha("rui");
        // A success resets the count, so five earlier failures no longer block.
        limite.RegistarSucesso("rui");
        Assert.False(limite.EstaBloqueado("rui"));
    }
}
