/*
 * Connects to an SSH host without logging in, reads its RSA public key and records it in the
 * current user's registry as the accepted host key. AcceptServerThumbprint is the entry point: it
 * builds an instance, whose constructor configures the Rebex Sftp client, then runs Connect and
 * disposes the client. Connect retries, SetServerKeyValue turns the key into text, and SaveKey
 * writes that text only when the stored value is missing or differs. Failure messages combine the
 * last connect error with the last problem the client reported.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using Continua.Modules.Builds.API.Repositories;
using Continua.Shared.Exceptions;
using Microsoft.Win32;
using Rebex.Net;
using Continua.Shared.SSH;
using Continua.Shared.Extensions;
using System.Security.Cryptography;

namespace Continua.Modules.Builds.API.Repositories
{
    public sealed class SSHThumbprintAcceptor : IDisposable
    {
        private readonly String _hostname;
		private readonly int _port;
        /// <summary>
        /// Holds the key text "0x&lt;exponent&gt;,0x&lt;modulus&gt;"; it stays null until a key is
        /// read, and Connect uses that as its success test.
        /// </summary>
        private String _serverKey;
	    /// <summary>
	    /// Holds the last message from Client_ProblemDetected, which is appended to the returned
	    /// error only on failure.
	    /// </summary>
	    private String _errorMessage;
		private readonly int _minimumServerRSAKeySize;
		private readonly int _minimumServerDFPrimeSize;
	    /// <summary>
	    /// Fingerprint of the key already converted, so SetServerKeyValue can skip converting it
	    /// again.
	    /// </summary>
	    private SshFingerprint _serverFingerprint;
	    private Sftp _client;

        static SSHThumbprintAcceptor()
        {
	    }

		private SSHThumbprintAcceptor(String hostname, int port = 22, int minimumServerRSAKeySize = 4096, int minimumServerDFPrimeSize = 4096)
		{
		    _hostname = hostname;
		    _port = port;
			_minimumServerRSAKeySize = minimumServerRSAKeySize;
			_minimumServerDFPrimeSize = minimumServerDFPrimeSize;

			InitialiseClient();
	    }

        public static Boolean AcceptServerThumbprint(String hostname, int port, int minimumServerRSAKeySize, int minimumServerDFPrimeSize, out String errorMessage)
        {
			using (var thumbprintAcceptor = new SSHThumbprintAcceptor(hostname, port, minimumServerRSAKeySize, minimumServerDFPrimeSize))
			{
				return thumbprintAcceptor.Connect(out errorMessage);
			}
		}

		private void InitialiseClient()
	    {
		    _client = new Sftp();

		    // Minimum key sizes are set on the client's parameter object; values the library
		    // rejects are rethrown as ValidationException.
		    SshParameters parameters = _client.Settings.SshParameters;
			SSHSettings.SetCommonSshParameters(ref parameters);
		    try
		    {
				parameters.MinimumRsaKeySize = _minimumServerRSAKeySize;
		    }
		    catch (ArgumentOutOfRangeException)
		    {
			    throw new ValidationException("The minimum RSA key size is unsupported. It must be at least 512 bits.");
		    }

		    try
		    {
				parameters.MinimumDiffieHellmanKeySize = _minimumServerDFPrimeSize;
		    }
		    catch (ArgumentOutOfRangeException)
		    {
			    throw new ValidationException("The minimum Diffie-Hellman prime size is unsupported. It must be at least 512 bits.");
		    }

		    // No authentication method is enabled, because only the server key is needed, not a
		    // login.
		    parameters.AuthenticationMethods = SshAuthenticationMethod.None;
		    _client.ProblemDetected += Client_ProblemDetected;
	    }

	    private void Client_ProblemDetected(object sender, SftpProblemDetectedEventArgs e)
	    {
		    _errorMessage = string.Format("A SSH problem was detected while {0}. Problem Type: '{1}'. Error Message: {2}", e.Action, Enum.GetName(typeof(Rebex.IO.TransferProblemType), e.ProblemType), e.Exception?.Message ?? "None");
	    }

		private bool Connect(out String errorMessage)
        {
			errorMessage = null;

			// Allows three attempts, pausing 200 ms before the second and third. An empty key
			// after a connect disconnects and retries; an SftpException keeps its message as the
			// error.
			int attempts = 0;

			// if it is failing to connect try again
			while (attempts < 3)
			{
				try
				{
					if (attempts > 0)
					{
						// if we are trying again, wait for a little bit
						Thread.Sleep(200);
					}

				    attempts++;
				    _client.Connect(_hostname, _port);
					SetServerKeyValue(_client.ServerKey);
					if (string.IsNullOrEmpty(_serverKey))
					{
						// it didn't connect
						_client.Disconnect();
						continue;
					}
				}
				catch (SftpException ex)
				{
					errorMessage = string.Format("Error connecting to SSH server with host '{0}' and port '{1}'. Error message: {2}. Attempt: {3}", _hostname, _port, ex.Message, attempts);
					continue;
				}

				break;
			}

			// After the loop, an empty key means failure. A default message is used if no
			// exception supplied one, then any client problem message is appended.
			if (string.IsNullOrEmpty(_serverKey))
			{
				if (string.IsNullOrWhiteSpace(errorMessage))
				{
					errorMessage = string.Format("Error validating public key for SSH server with host '{0}' and port '{1}'. The SSH service public key string is empty.", _hostname, _port);
				}

				if (!string.IsNullOrWhiteSpace(_errorMessage))
				{
					errorMessage += " " + _errorMessage;
				}

				// if key string is empty, don't accept
				return false;
			}

			// save the server key so that it is accepted
			SaveKey(_serverKey, _hostname, _port);

			return true;
		}

        /// <summary>
        /// The registry value name is "rsa2@" followed by port, colon and host. An existing value
        /// equal to the key ignoring case is left alone, so an unchanged key causes no write.
        /// </summary>
        private static void SaveKey(String key, String server, int port)
        {
            String putty = null;
            Object puttyKeyValue = Registry.GetValue(@"HKEY_CURRENT_USER\Software\SimonTatham\PuTTY\SshHostKeys", String.Format("rsa2@{0}:{1}", port, server), null);
            if (puttyKeyValue != null)
            {
                putty = (String)puttyKeyValue;
            }

            if (String.IsNullOrEmpty(putty) || !key.Equals(putty, StringComparison.OrdinalIgnoreCase))
            {
                Registry.SetValue(@"HKEY_CURRENT_USER\Software\SimonTatham\PuTTY\SshHostKeys", String.Format("rsa2@{0}:{1}", port, server), key);
            }
        }

        private void SetServerKeyValue(SshPublicKey key)
        {
            // Does nothing for a null key, or when a key with the same fingerprint object has
            // already been converted.
            if (key == null ||
                (_serverKey != null && ReferenceEquals(key.Fingerprint, _serverFingerprint)))
            {
                return;
            }

            var keyStrBuilder = new StringBuilder();

            var rsaParameters = key.GetRSAParameters();

            var exponent = rsaParameters.Exponent.ToHex();
            // Drops one leading zero from the exponent hex, e.g. "010001" becomes "10001", giving
            // "0x10001"; the modulus is appended untrimmed.
            if(exponent.StartsWith("0"))
            {
                exponent = exponent.Substring(1);
	        }
			keyStrBuilder.AppendFormat("0x{0}", exponent);
			keyStrBuilder.Append(",0x");
			var rsaModulus = rsaParameters.Modulus;
			keyStrBuilder.Append(rsaModulus.ToHex());

            _serverKey = keyStrBuilder.ToString();
            _serverFingerprint = key.Fingerprint;
        }

        /// <summary>
        /// Unsubscribes the problem handler before disposing the client.
        /// </summary>
        public void Dispose()
        {
		    _client.ProblemDetected -= Client_ProblemDetected;
		    _client.Dispose();
	    }
    }
}
