// Replacement for StockSubmitter.Net's ProxyChecker, which is missing: points HTTP requests at
// the system's proxy with the user's default credentials.
using System.Net;
using System.Net.Http;

namespace StockSubmitter.Net
{
    public static class ProxyChecker
    {
        public static void Init()
        {
            IWebProxy proxy = WebRequest.GetSystemWebProxy();
            proxy.Credentials = CredentialCache.DefaultCredentials;
            HttpClient.DefaultProxy = proxy;
        }
    }
}
