namespace CybeLio.WebApi.Acessibilidade
{
    /// <summary>
    /// Os traços da sessão da Voz.
    /// </summary>
    public class DadosSessaoVoz
    {
        /// <summary>O cartão entregue ao entrar.</summary>
        public string Token { get; set; }

        /// <summary>Nome do utilizador.</summary>
        public string Nome { get; set; }

        /// <summary>Ano económico.</summary>
        public int Ano { get; set; }

        /// <summary>Entrou como técnico Inovar.</summary>
        public bool Inovar { get; set; }
    }
}
