/*
 * Looks up an entity by tax number, taken either from the URL path or from a JSON body. Both
 * routes call the same service method, so they give the same answer.
 */
using System.Net.Http;
using System.Web.Http;
using ContabilidadeDAL.Acessibilidade;

namespace CybeLio.WebApi.Acessibilidade
{
    /// <summary>
    /// Entidades. Consulta só, pelo NIF.
    /// </summary>
    [RoutePrefix("acessibilidade/entidades")]
    public class EntidadesAcessibilidadeController : BaseVozController
    {
        /// <summary>O NIF é um código de marcar, não dita.</summary>
        [HttpGet]
        [Route("por-nif/{nif}")]
        public IHttpActionResult PorNif(string nif)
        {
            // The path value stays a string, so leading zeros reach the service unchanged. Unlike
            // the other lookups, no operation context is passed.
            return Ok(new EntidadesAcessService().PorNif(nif));
        }

        [HttpPost]
        [Route("por-nif")]
        public IHttpActionResult PorNifNoCorpo([FromBody] PedidoNif pedido)
        {
            // Quando um token de pontuação entra num caminho de URL o ASP.NET rejeita o pedido.
            // Por isso o mesmo pedido segue também por aqui, com o código no corpo.
            return Ok(new EntidadesAcessService().PorNif(pedido == null ? null : pedido.Nif));
        }
    }
}
