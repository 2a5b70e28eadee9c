/*
 * Keeps one launcher per user and executable path in the current session, and lets later launches
 * hand a request to the first one. The constructor derives a name from the user's SID and the
 * executable path and opens a named mutex with it; IsPrimary reports whether this call created
 * that mutex. The primary instance runs ListenAsync on a pipe with the same name, and secondary
 * instances call SignalAsync to send one byte. Dispose stops the listen loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CyroZo.Desktop;

internal sealed class LauncherLifecycle : IDisposable
{
    private readonly Mutex _mutex;
    private readonly string _name;
    private readonly bool _owns;
    private readonly CancellationTokenSource _stop = new();
    private bool _disposed;

    internal static bool StartsHidden(IEnumerable<string> args) =>
        args.Contains("--tray") || args.Contains("--minimized");

    /// <summary>
    /// Hashes the user plus the upper-cased full path, so paths that differ only in letter case or
    /// relative form map to the same name; the 64-character hex digest is cut to its first 32
    /// characters.
    /// </summary>
    internal static string Identity(string executable, string user)
    {
        var normalized = user + "|" + Path.GetFullPath(executable).ToUpperInvariant();
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)));
        return "VelmeTix-" + hash[..32];
    }

    internal LauncherLifecycle(string executable)
    {
        _name = Identity(executable, WindowsIdentity.GetCurrent().User!.Value);
        // The Local prefix scopes the mutex to the session, and _owns is true only when this call
        // created it.
        _mutex = new Mutex(false, @"Local\" + _name, out _owns);
    }

    internal bool IsPrimary => _owns;

    /// <summary>
    /// One shared five-second timeout covers connect, write and flush, and any failure reaches the
    /// caller; the byte is 1 to ask for reveal, otherwise 0.
    /// </summary>
    internal async Task SignalAsync(bool reveal)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        var pipe = new NamedPipeClientStream(".", _name, PipeDirection.Out,
            PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        await using (pipe)
        {
            await pipe.ConnectAsync(timeout.Token);
            await pipe.WriteAsync(new[] { (byte)(reveal ? 1 : 0) }, timeout.Token);
            await pipe.FlushAsync(timeout.Token);
        }
    }

    internal async Task ListenAsync(Action reveal)
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                // A new single-instance server is created on each pass, because each one serves
                // only one client.
                var pipe = new NamedPipeServerStream(_name, PipeDirection.In, 1, PipeTransmissionMode.Byte,
                    PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                await using (pipe)
                {
                    await pipe.WaitForConnectionAsync(_stop.Token);
                    var command = new byte[1];
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                    // A client that connects but sends nothing is dropped after two seconds, and
                    // the loop carries on.
                    timeout.CancelAfter(TimeSpan.FromSeconds(2));
                    // Only byte 1 calls reveal; byte 0 or an empty read is ignored.
                    if (await pipe.ReadAsync(command, timeout.Token) == 1 && command[0] == 1) reveal();
                }
            }
            catch (OperationCanceledException) { }
            catch (IOException) { }
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Cancelling first ends ListenAsync's wait before the mutex handle is closed.
        _stop.Cancel();
        _mutex.Dispose();
    }
}
