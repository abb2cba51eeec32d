/*
 * Hosts a single-instance named pipe that accepts one client at a time and passes each text line
 * the client sends to a callback. Create builds the pipe with an access list, and only if that
 * succeeds does the constructor start a background loop. The loop waits for clients in 5-second
 * slices so that it notices Close even when nobody connects. For each connection it raises
 * Connected, reads lines until the client leaves or a read fails, then disconnects and raises
 * Disconnected before waiting again. Close cancels the shared token source and closes the pipe,
 * which ends the loop.
 */
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.RegularExpressions;
using LanguageExt;
using Serilog;
using ClaimsIdentity = System.Security.Claims.ClaimsIdentity;

namespace PluginSmartButton.Utils;

public class PipeServer
{
    private static readonly ILogger Log = Serilog.Log.ForContext("Tag", "PluginSmartButton:PipeServer");

    public event EventHandler? Connected;
    public event EventHandler? Disconnected;

    /// <summary>
    /// Shared with the loop. None means the server has been closed, and the loop treats None the
    /// same as a cancelled token.
    /// </summary>
    private Option<CancellationTokenSource> _cancellationTokenSource = new CancellationTokenSource();
    private readonly NamedPipeServerStream _pipeServer;

    private PipeServer(NamedPipeServerStream pipeServer, Action<string> onDataReceived)
    {
        _pipeServer = pipeServer;
        Task.Run(() => RunServer(pipeServer, onDataReceived));
    }

    private static NamedPipeServerStream? CreateServer(string name)
    {
        var pipeSecurity = new PipeSecurity();

        var adminsSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null); // Administrators SID
        var systemOperatorsSid = new SecurityIdentifier(WellKnownSidType.BuiltinSystemOperatorsSid, null); // System Operators SID
        var currentUser = WindowsIdentity.GetCurrent().Name;

        pipeSecurity.AddAccessRule(new PipeAccessRule(adminsSid, PipeAccessRights.FullControl,
            System.Security.AccessControl.AccessControlType.Allow));
        pipeSecurity.AddAccessRule(new PipeAccessRule(currentUser, PipeAccessRights.FullControl,
            System.Security.AccessControl.AccessControlType.Allow));
        pipeSecurity.AddAccessRule(new PipeAccessRule(systemOperatorsSid, PipeAccessRights.FullControl,
            System.Security.AccessControl.AccessControlType.Allow));

        try
        {
            // Passing 1 as the instance limit means a second Create with the same name fails while
            // this pipe is open; the exception is logged and null is returned.
            return NamedPipeServerStreamAcl.Create(
                name,
                PipeDirection.InOut,
                1,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous,
                0,
                0,
                pipeSecurity);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "PipeServer creation failed");
        }

        return null;
    }

    /// <summary>
    /// Returns null when pipe creation failed, so callers must check the result before using it.
    /// </summary>
    public static PipeServer? Create(string name, Action<string> onDataReceived)
    {
        var pipeServer = CreateServer(name);
        if (pipeServer == null) return null;

        return new PipeServer(pipeServer, onDataReceived);
    }

    /// <summary>
    /// Only the first call has any effect, because later calls find None and do nothing.
    /// </summary>
    public void Close() =>
        _cancellationTokenSource.IfSome(x =>
        {
            x.Cancel();
            x.Dispose();

            _cancellationTokenSource = Option<CancellationTokenSource>.None;

            // Closed at once, not at the loop's next wake-up, so a Start right after a Pause can
            // create the single pipe instance again.
            _pipeServer.Close();
        });

    private async Task RunServer(NamedPipeServerStream pipeServer, Action<string> onDataReceived)
    {
        while (true)
        {
            // The timeout makes the wait end regularly so a Close is noticed, and the resulting
            // cancellation is swallowed below.
            using var connectionCts = new CancellationTokenSource(TimeSpan.FromSeconds(5));

            try
            {
                await pipeServer.WaitForConnectionAsync(connectionCts.Token); // Wait for connection (5s timeout)
            }
            catch (OperationCanceledException)
            {
            }

            if (_cancellationTokenSource.Match(x => x.IsCancellationRequested, () => true))
            {
                pipeServer.Close();
                break;
            }

            // A timed-out wait leaves the pipe unconnected, so the loop goes back to waiting.
            if (!pipeServer.IsConnected) continue;

            Connected?.Invoke(this, EventArgs.Empty);

            // Reading uses the shared token, so Close stops a read that is in progress.
            await _cancellationTokenSource
                .IfSomeAsync(async x => await ReceiveData(pipeServer, onDataReceived, x.Token));

            // Disconnecting frees the single instance for the next client.
            pipeServer.Disconnect();

            // Disconnected is raised only while the server is still open; after Close the pipe is
            // closed without raising it.
            if (!_cancellationTokenSource.Match(x => x.IsCancellationRequested, () => true))
            {
                Disconnected?.Invoke(this, EventArgs.Empty);
                continue;
            }

            pipeServer.Close();

            break;
        }
    }

    // Receive
    private static async Task ReceiveData(NamedPipeServerStream pipeServer, Action<string> onDataReceived,
        CancellationToken cancellationToken)
    {
        var streamReader = new StreamReader(pipeServer);

        do
        {
            try
            {
                // Any exception, including cancellation or a broken pipe, ends reading. A null
                // result is skipped, and the loop then rechecks IsConnected.
                var message = await streamReader.ReadLineAsync(cancellationToken);

                if (message is not null) onDataReceived(message);
            }
            catch
            {
                break;
            }
        } while (pipeServer.IsConnected);
    }
}
