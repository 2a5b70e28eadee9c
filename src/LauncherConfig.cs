/*
 * Holds the launcher's fixed settings: the update endpoints, the signing public key read from an
 * embedded resource, a factory for HTTP clients and the default install folder. The App code
 * passes the key and the URIs to the update client, the download engine and the self-update
 * worker.
 */
using System.IO;
using System.Reflection;
using System.Net;
using System.Net.Http;
namespace CyroZo;

internal static class LauncherConfig
{
    public static readonly Uri BaseUri=new("https://updates.example/launcher/preview-20261004/");
    public static readonly Uri AppUpdateUri=new("https://updates.example/launcher/updates/app/stable/");
    public static readonly Uri ClientGameUri=new("https://updates.example/launcher/updates/game/stable/");

    /// <summary>
    /// Only the "velmetix" server id is known; any other id throws.
    /// </summary>
    public static Uri ServerUpdateUri(string serverId)=>serverId=="velmetix"
        ? new("https://updates.example/launcher/updates/servers/velmetix/stable/")
        : throw new InvalidDataException("Неизвестный сервер обновлений.");

    public static string PublicKey()
    {
        // A build without the embedded key resource throws here instead of returning an empty key.
        using var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("CyroZo.release-public.pem")??
            throw new InvalidOperationException("В сборке отсутствует ключ проверки обновлений.");
        using var reader=new StreamReader(stream);
        return reader.ReadToEnd();
    }

    public static HttpClient CreateHttpClient(DelegatingHandler? authorization=null)
    {
        // With redirects off, 3xx responses reach the caller unfollowed. With decompression off,
        // response bytes arrive exactly as sent.
        var transport=new HttpClientHandler{AllowAutoRedirect=false,AutomaticDecompression=DecompressionMethods.None};
        // An optional authorization handler is chained in front of the transport, and the client
        // then uses that handler.
        if(authorization!=null)authorization.InnerHandler=transport;
        // Each request is limited to 60 seconds.
        var client=new HttpClient(authorization as HttpMessageHandler??transport)
        {
            Timeout=TimeSpan.FromSeconds(60)
        };
        // The User-Agent includes the three-part assembly version, for example
        // VelmeTix-Launcher/1.2.3.
        client.DefaultRequestHeaders.UserAgent.ParseAdd("VelmeTix-Launcher/"+typeof(LauncherConfig).Assembly.GetName().Version!.ToString(3));
        return client;
    }

    public static string DefaultTarget()
    {
        // When drive D: is missing, the default target falls back to a folder under the user's
        // local application data.
        if(!Directory.Exists("D:\\"))return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"VelmeTix","Client Test");
        return @"D:\VelmeTix Client Test";
    }
}
