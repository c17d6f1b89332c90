// Stand-in for Microsoft.Owin.Cors' CorsOptions. AllowAll is the only policy the project uses:
// any origin, any method and any header are allowed (see WebApp for how it is applied).
namespace Microsoft.Owin.Cors
{
    public class CorsOptions
    {
        public static readonly CorsOptions AllowAll = new CorsOptions();
    }
}
