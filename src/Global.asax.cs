/*
 * The application start: registers the accessibility endpoints with Web API.
 */
using System.Web.Http;

namespace CybeLio.WebApi.Acessibilidade
{
    public class Global : System.Web.HttpApplication
    {
        protected void Application_Start()
        {
            GlobalConfiguration.Configure(ConfigAcessibilidade.Register);
        }
    }
}
