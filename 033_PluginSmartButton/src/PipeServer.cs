using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Media;

namespace PluginSmartButton
{
    /**
     * The pipe server is a Windows "thing" that other programs can use to communicate with each other.
     * In this case, we've whipped up some code to administer the pipe server, so it's ready any time it's needed.
     * When a color is received over the pipe, it is passed on through the ColorSet event.
    */
    public class PipeServer
    {
        private readonly NamedPipeServerStream _serverStream;
        private readonly StreamReader _streamReader;
        private readonly StreamWriter _streamWriter;
        public event EventHandler<System.Windows.Media.Color> ColorSet;
        public event EventHandler Connected;
        public event EventHandler Disconnected;

        /**
         * The constructors (public PipeServer) is called when we create a new PipeServer, and the only thing we need to do is tell it
         * the access rules for the pipe (PipeSecurity), and then we start the server running (Task.Run), ready to answer any
         * client who connects (RunServer).
         */
        public PipeServer()
        {
            PipeSecurity pipeSecurity = new PipeSecurity();
            SecurityIdentifier everyoneSid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            SecurityIdentifier administratorsSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            SecurityIdentifier systemOperatorsSid = new SecurityIdentifier(WellKnownSidType.BuiltinSystemOperatorsSid, null);
            string user = WindowsIdentity.GetCurrent().Name;
            // Everyone gets read/write, so any local process can connect. Only administrators,
            // system operators and the current user get full control.
            pipeSecurity.AddAccessRule(new PipeAccessRule(everyoneSid, PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));
            pipeSecurity.AddAccessRule(new PipeAccessRule(administratorsSid, PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
            pipeSecurity.AddAccessRule(new PipeAccessRule(user, PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
            pipeSecurity.AddAccessRule(new PipeAccessRule(systemOperatorsSid, PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));

            // Allowing just one server instance means only one client can be connected at a time.
            // Buffer sizes of 0 let the system choose. Asynchronous is what lets
            // WaitForConnectionAsync wait without holding a thread.
            _serverStream = NamedPipeServerStreamConstructors.New("SmartToLuxaforPipe", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, pipeSecurity, HandleInheritability.None, default(PipeAccessRights));
            _streamReader = new StreamReader(_serverStream);
            _streamWriter = new StreamWriter(_serverStream);
            // The loop is started but not awaited, so the constructor returns at once. The events
            // are raised on thread-pool threads, not the UI thread.
            _ = Task.Run(async () => await RunServer());
        }

        private async Task RunServer()
        {
            while (true)
            {
                await _serverStream.WaitForConnectionAsync();
                try
                {
                    Connected?.Invoke(this, EventArgs.Empty);

                    await ReceiveData();
                }
                catch (Exception)
                {
                    // A failing subscriber or a broken pipe ends this client only; the
                    // server keeps waiting for the next one.
                }

                // The pipe has to be disconnected before it can wait for the next client,
                // otherwise that wait fails.
                _serverStream.Disconnect();
                Disconnected?.Invoke(this, EventArgs.Empty);
            }
        }

        /**
         * Once a client is connected, the server can receive a series of commands, each one terminated with a linefeed. The only command
         * handled however is "COLOR".
         */
        private async Task ReceiveData()
        {
            do
            {
                // Returns null once the client closes its end; the pipe then reports not connected
                // and the loop ends.
                var command = await _streamReader.ReadLineAsync();

                if (command != null)
                    await ProcessData(command);

            } while (_serverStream.IsConnected);
        }

        /**
         * The data here is COLOR 255 0 128, where the numbers are red, green, and blue.
         */
        private Task ProcessData(string command)
        {
            // Only the leading word is compared, case-sensitively, so "color 1 2 3" and unknown
            // commands are silently ignored.
            string commandName = Regex.Match(command, @"^([\w\-]+)").Value;

            if (commandName == "COLOR")
            {
                // Needs single spaces between parts; text after the third number is allowed, e.g.
                // "COLOR 255 0 128 x" still matches.
                var match = Regex.Match(command, @"^COLOR ([0-9]+) ([0-9]+) ([0-9]+)");
                if (!match.Success)
                    return Task.CompletedTask;

                var numbers = match.Groups;
                // The pattern accepts any number of digits, so "COLOR 300 0 0" is dropped here,
                // while "007" is read as 7.
                if (!byte.TryParse(numbers[1].Value, out byte r) ||
                    !byte.TryParse(numbers[2].Value, out byte g) ||
                    !byte.TryParse(numbers[3].Value, out byte b))
                    return Task.CompletedTask;

                ColorSet?.Invoke(this, System.Windows.Media.Color.FromRgb(r, g, b));
            }

            return Task.CompletedTask;
        }
    }
}
