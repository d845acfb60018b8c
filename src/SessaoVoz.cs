/*
 * Session as returned to callers: raw token, user id and name, visible profiles without the
 * marker, and the Inovar flag.
 */
using System.Collections.Generic;

namespace CybeLio.WebApi.Acessibilidade
{
    /// <summary>Cartão de entrada da Voz.</summary>
    public class SessaoVoz
    {
        public string Token { get; set; } = "";
        public int IdUtilizador { get; set; }
        public string Utilizador { get; set; } = "";
        public List<string> Perfis { get; set; } = new List<string>();
        public bool Inovar { get; set; }
    }
}
