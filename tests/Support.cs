/*
 * Provides the shared plumbing for the tests. Support points the XDG data folder at a fresh
 * temporary folder before any test runs, makes scratch folders and hashes bytes. Feed is an
 * HttpListener on a probed loopback port that serves stored byte arrays by their path relative to
 * its base URI. It wraps JSON payloads in an envelope signed with its own ECDSA P-256 key, whose
 * public half clients receive as PEM. Handler is an in-process HttpMessageHandler that records
 * every request with its body and answers through a callback, so tests can check exact URLs
 * without a network.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace VelmeTix.Tests;

internal static class Support
{
    /// <summary>LauncherStorage.DataRoot lies under the XDG data folder here; it must exist before the first test.</summary>
    [ModuleInitializer]
    internal static void PointDataRootAtTemporaryFolder()
    {
        // The Guid's "N" format gives 32 hex digits with no dashes, so each run gets a distinct
        // folder name.
        var root = Path.Combine(Path.GetTempPath(), "velmetix-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        // As a module initializer this runs once when the test assembly loads, before any test
        // method reads the environment.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
    }

    internal static string TempDir()
    {
        // Each call returns a new, empty folder that already exists.
        var path = Path.Combine(Path.GetTempPath(), "velmetix-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// Convert.ToHexString yields uppercase hex: 64 characters for the 32-byte hash.
    /// </summary>
    internal static string Sha(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
}

/// <summary>A feed served on 127.0.0.1 that signs its documents with a key of its own.</summary>
internal sealed class Feed : IDisposable
{
    private readonly HttpListener listener = new();
    /// <summary>
    /// Keyed by path relative to Uri, such as "builds/VelmeTix.exe". Access is guarded by locking
    /// the dictionary itself, because Serve reads it on another thread.
    /// </summary>
    private readonly Dictionary<string, byte[]> files = new();
    internal readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    /// <summary>
    /// Every requested path, in arrival order; Count reads the list under the same lock.
    /// </summary>
    internal readonly List<string> Requests = [];
    internal Uri Uri { get; }
    internal string PublicKey => Key.ExportSubjectPublicKeyInfoPem();

    internal Feed()
    {
        // Binding port 0 lets the OS pick a free port; the probe is stopped so the HttpListener
        // can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Uri = new Uri($"http://127.0.0.1:{port}/feed/");
        listener.Prefixes.Add(Uri.AbsoluteUri);
        listener.Start();
        // The serve loop runs in the background; its own catch blocks end it or skip a request
        // rather than faulting the discarded task.
        _ = Task.Run(Serve);
    }

    internal void Put(string path, byte[] bytes) { lock (files) files[path] = bytes; }

    /// <summary>Serves payload as the signed envelope at path; signer defaults to this feed's key.</summary>
    internal void PutSigned(string path, object payload, ECDsa? signer = null)
    {
        // Serialized once, and these exact bytes are both signed and embedded as base64, so a
        // verifier checks the bytes it decodes rather than a re-serialization.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        // The signature uses the DER sequence format, not the raw r-and-s IEEE P1363 form.
        var signature = (signer ?? Key).SignData(bytes, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        Put(path, JsonSerializer.SerializeToUtf8Bytes(new { payload = Convert.ToBase64String(bytes), signature = Convert.ToBase64String(signature) }));
    }

    /// <summary>Serves a manifest of the given files (path to content), each stored in the feed under its path.</summary>
    internal void PutManifest(long sequence, Dictionary<string, byte[]> content, string serverId = "velmetix",
        string entryAddonId = "", string engineVersion = "1.2.3.4")
    {
        foreach (var (path, bytes) in content) Put(path, bytes);
        // Both version strings derive from sequence; for example, sequence 4 gives "1.0.4" and
        // "c4".
        PutSigned("manifest.json", new
        {
            serverId, entryAddonId, version = "1.0." + sequence, contentVersion = "c" + sequence, sequence,
            engineVersion, minimumLauncherVersion = "0.1.0",
            files = content.Select(p => new { path = p.Key, size = p.Value.LongLength, sha256 = Support.Sha(p.Value) }),
        });
    }

    internal int Count(string path) { lock (Requests) return Requests.Count(r => r == path); }

    private async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            // Closing the listener in Dispose makes GetContextAsync throw, which ends the loop.
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            // Strips the base path and decodes escapes, so a request for /feed/builds/VelmeTix.exe
            // looks up "builds/VelmeTix.exe".
            var path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath[Uri.AbsolutePath.Length..]);
            lock (Requests) Requests.Add(path);
            byte[]? body;
            lock (files) files.TryGetValue(path, out body);
            // Unknown paths get status 404 with the body "missing".
            context.Response.StatusCode = body is null ? 404 : 200;
            body ??= Encoding.UTF8.GetBytes("missing");
            context.Response.ContentLength64 = body.Length;
            // Write failures, such as a client that has disconnected, are ignored so one bad
            // request does not stop the loop.
            try { await context.Response.OutputStream.WriteAsync(body); context.Response.Close(); }
            catch (Exception) { }
        }
    }

    public void Dispose() { listener.Close(); Key.Dispose(); }
}

/// <summary>Answers each request with respond; keeps the requests and their bodies.</summary>
internal sealed class Handler(Func<HttpRequestMessage, string, HttpResponseMessage> respond) : HttpMessageHandler
{
    /// <summary>
    /// Guarded by locking the list itself, since requests may be sent concurrently.
    /// </summary>
    internal readonly List<(HttpRequestMessage Request, string Body)> Seen = [];

    internal static HttpResponseMessage Json(object body, System.Net.HttpStatusCode status = System.Net.HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json") };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // A request without content is recorded with an empty body.
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
        lock (Seen) Seen.Add((request, body));
        var response = respond(request, body);
        // Sets RequestMessage so code that reads response.RequestMessage sees the request, as
        // HttpClient would.
        response.RequestMessage = request;
        return response;
    }
}
