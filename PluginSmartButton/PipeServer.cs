/*
 * Listens on a named pipe for one client at a time, reads newline-terminated text commands and
 * raises ColorSet for each well-formed COLOR line, with Connected and Disconnected bracketing each
 * client session. The constructor builds the pipe and wraps it in a reader and a writer over the
 * same stream, then starts RunServer on a background task, so event handlers may run off the
 * caller's thread. RunServer repeats wait, read until end of stream, then disconnect. Close
 * disposes the pipe, which ends the loop through ObjectDisposedException.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows.Media;

namespace PluginSmartButton
{
    public class PipeServer
    {
        private readonly NamedPipeServerStream _serverStream;
        private readonly StreamReader _streamReader;
        private readonly StreamWriter _streamWriter;

        public event EventHandler<Color> ColorSet;
        public event EventHandler Connected;
        public event EventHandler Disconnected;

        public PipeServer()
        {
            // Pipe access rules exist only on Windows; elsewhere the pipe keeps the system's default access.
            var pipeSecurity = Environment.OSVersion.Platform == PlatformID.Win32NT ? new PipeSecurity() : null;

            // Anyone can connect to the pipe.
            var everyoneSid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);

            // Administrators should have full control over the pipe
            var administratorsSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);

            // System operators should have full control over the pipe.
            var systemOperatorsSid = new SecurityIdentifier(WellKnownSidType.BuiltinSystemOperatorsSid, null);

            // The user the app is running under.
            var currentUserName = System.Security.Principal.WindowsIdentity.GetCurrent().Name;

            pipeSecurity?.AddAccessRule(new PipeAccessRule(everyoneSid, PipeAccessRights.ReadWrite, AccessControlType.Allow));
            pipeSecurity?.AddAccessRule(new PipeAccessRule(administratorsSid, PipeAccessRights.FullControl, AccessControlType.Allow));
            pipeSecurity?.AddAccessRule(new PipeAccessRule(currentUserName, PipeAccessRights.FullControl, AccessControlType.Allow));
            pipeSecurity?.AddAccessRule(new PipeAccessRule(systemOperatorsSid, PipeAccessRights.FullControl, AccessControlType.Allow));

            // At most one instance of this pipe name may exist, so a single client is served at a
            // time. A null pipeSecurity on non-Windows leaves the default access.
            _serverStream = new NamedPipeServerStream("SmartToLuxaforPipe", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, pipeSecurity);
            _streamReader = new StreamReader(_serverStream);
            _streamWriter = new StreamWriter(_serverStream);

            // The task is discarded because RunServer catches its own exceptions and only returns
            // after Close.
            _ = Task.Run(async () => await RunServer());
        }

        /// <summary>
        /// Stops the server. The pipe is closed, which frees its name for the next server.
        /// </summary>
        public void Close()
        {
            _serverStream.Dispose();
        }

        /// <summary>
        /// Disconnect has to come before the next WaitForConnectionAsync, because a server stream
        /// can't wait for a new client while one is still attached.
        /// </summary>
        private async Task RunServer()
        {
            for (;;)
            {
                try
                {
                    await _serverStream.WaitForConnectionAsync();
                    Connected?.Invoke(this, EventArgs.Empty);

                    await ReceiveData();

                    _serverStream.Disconnect();
                    Disconnected?.Invoke(this, EventArgs.Empty);
                }
                catch (ObjectDisposedException)
                {
                    // Close disposed the pipe, so the server stops.
                    return;
                }
                catch (Exception ex)
                {
                    Trace.TraceError("Pipe server error: " + ex);
                    // After a failure the stream may have no client, and Disconnect then throws
                    // InvalidOperationException. That is swallowed so the loop can wait for a new
                    // client.
                    try { _serverStream.Disconnect(); } catch (InvalidOperationException) { }
                }
            }
        }

        /// <summary>
        /// Reading stops on null, which means the client closed its end, or once IsConnected turns
        /// false after a command has been handled.
        /// </summary>
        private async Task ReceiveData()
        {
            do
            {
                var data = await _streamReader.ReadLineAsync();

                // Null means end of stream, so reading stops.
                if (data == null)
                {
                    break;
                }

                await ProcessData(data);
            } while (_serverStream.IsConnected);
        }

        private Task ProcessData(string command)
        {
            // Takes the leading run of word characters and hyphens. For "COLOR 255 0 128" this
            // gives "COLOR", while a line that starts with a space gives an empty code and is
            // ignored.
            var commandCode = Regex.Match(command, "^([\\w\\-]+)").Value;

            if (commandCode == "COLOR")
            {
                // Needs exactly one space before each number. Text after the third number is
                // ignored, and a line that doesn't match is dropped silently.
                var data = Regex.Match(command, "^COLOR ([0-9]+) ([0-9]+) ([0-9]+)");

                if (!data.Success)
                {
                    return Task.CompletedTask;
                }

                var groups = data.Groups;

                // The regex allows any digit string, so a value such as "300" fails Byte.TryParse.
                // All three values must fit in 0–255, or no color is raised.
                if (Byte.TryParse(groups[1].Value, out var red) &&
                    Byte.TryParse(groups[2].Value, out var green) &&
                    Byte.TryParse(groups[3].Value, out var blue))
                {
                    ColorSet?.Invoke(this, Color.FromRgb(red, green, blue));
                }
            }

            return Task.CompletedTask;
        }
    }
}
