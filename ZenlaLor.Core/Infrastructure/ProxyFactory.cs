using System.Net;
using ZenlaLor.Core;

namespace ZenlaLor.Infrastructure;

public static class ProxyFactory
{
    /// <summary>The manual proxy of the settings; null without a host or a port. A blank user sends no credentials.</summary>
    public static ProxyOptions? CreateOptions(string host, int port, string user, string password) =>
        host.Length == 0 || port is <= 0 or > 65535 ? null
        : user.Length == 0 ? new ProxyOptions(host, port) : new ProxyOptions(host, port, user, password);

    /// <summary>
    /// The handler for the program's requests: through the manual proxy with its credentials, else
    /// through the system proxy when <paramref name="systemProxy"/>, which gets the user's logon
    /// credentials when <paramref name="defaultCredentials"/>.
    /// </summary>
    public static HttpMessageHandler CreateHandler(ProxyOptions? options, bool systemProxy, bool defaultCredentials) => new SocketsHttpHandler
    {
        UseProxy = options is not null || systemProxy,
        Proxy = options is null ? null : new WebProxy(options.Host, options.Port)
        {
            Credentials = options.User is null ? null : new NetworkCredential(options.User, options.Password)
        },
        DefaultProxyCredentials = defaultCredentials ? CredentialCache.DefaultCredentials : null
    };
}
