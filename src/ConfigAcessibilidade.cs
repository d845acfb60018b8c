/*
 * Sets up the Web API pipeline for the accessibility endpoints. It maps attribute routes and
 * answers in JSON only, with camelCase property names. It adds a message handler and an exception
 * filter to every request, and sends clients no error details.
 */
using System.Web.Http;
using System.Net.Http;
using Newtonsoft.Json.Serialization;

namespace CybeLio.WebApi.Acessibilidade
{
    public static class ConfigAcessibilidade
    {
        public const string Prefixo = "acessibilidade";

        public const int VersaoContrato = 7;

        public static void Register(HttpConfiguration config)
        {
            config.MapHttpAttributeRoutes();
            config.Formatters.Remove(config.Formatters.XmlFormatter);
            config.Formatters.JsonFormatter.SerializerSettings.ContractResolver = new CamelCasePropertyNamesContractResolver();
            config.MessageHandlers.Add(new HandlerAcessibilidadeAtiva());
            config.Filters.Add(new FiltroExcecoesAcessibilidade());
            config.IncludeErrorDetailPolicy = IncludeErrorDetailPolicy.Never;
        }
    }
}
