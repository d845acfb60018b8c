/*
 * Plain data carriers for the session replies and for request bodies that hold a year or a Nif.
 */
using System.Collections.Generic;
using System.Web.Http;
using ContabilidadeDAL.DAL;
using ContabilidadeDAL.Acessibilidade;

namespace CybeLio.WebApi.Acessibilidade
{
    /// <summary>Info de sessão (nome/ano/perfis).</summary>
    public class InfoSessaoVoz
    {
        public string Nome { get; set; }
        public int Ano { get; set; }
        public bool Inovar { get; set; }
        public List<string> Perfis { get; set; }
    }

    public class PedidoAno
    {
        public int Ano { get; set; }
    }

    public class PedidoNif
    {
        public string Nif { get; set; }
    }
}
