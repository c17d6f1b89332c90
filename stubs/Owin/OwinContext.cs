// Stand-in for Microsoft.Owin's OwinContext: typed reads from an OWIN environment dictionary.
using System.Collections.Generic;

namespace Microsoft.Owin
{
    public class OwinContext
    {
        private readonly IDictionary<string, object> environment;

        public OwinContext(IDictionary<string, object> environment)
        {
            this.environment = environment;
        }

        public T Get<T>(string key)
        {
            object value;
            return environment.TryGetValue(key, out value) ? (T)value : default(T);
        }
    }
}
