/*
 * Runs the FinalBuilder Server to Continua CI import from the command line. Main reads the
 * switches and either prints help or checks the folder and credentials. It then connects, confirms
 * the user is an administrator and that the default password is accepted, and runs the project,
 * role and user importers in that order. The same connection, log path and report path are shared
 * by every helper and importer.
 */
namespace ImportFBS
{
    using System;
    using Continua.Import;
    using System.Net;
    using System.IO;
    using System.Text;

    /// <summary>
    /// Main import class for FinalBuilder Server.
    /// </summary>
    public class Import
    {
        /// <summary>
        /// Contains password assigned to users and passwords when importing.
        /// </summary>
        private const string DEFAULTPASSWORD = "Temp123";

        /// <summary>
        /// Mains the specified arguments.
        /// </summary>
        /// <param name="args">
        /// Can contain:
        /// /username={value}
        /// /password={value}
        /// /fbsprojectfolder={value}
        /// /defaultpassword={value}
        /// </param>
        private static void Main(string[] args)
        {
            // Any exception from parsing, connecting or importing is caught at the end of Main and
            // printed, so Main itself always returns normally.
            try
            {
                // This folder is the fallback when /fbsprojectfolder is not given, and it is also
                // shown in the help text.
                var defaultProjectFolder = Path.Combine(
                        new[]
                        {
                            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                            "RentaRel",
                            "FBServer7"
                        });
                var fbsProjectFolder = defaultProjectFolder;
                var username = string.Empty;
                var password = string.Empty;
                // Starts as the built-in constant and is replaced only by a /defaultpassword
                // switch.
                var defaultPassword = DEFAULTPASSWORD;
                bool showHelp = false;

                // Keys are matched case-insensitively, but values are kept exactly as given. A
                // later switch with the same key overwrites an earlier one, and unrecognised keys
                // are skipped without a message. For example, "/UserName=admin" sets username to
                // "admin".
                foreach (var arg in args)
                {
                    // Splitting on the first '=' only, so a value may itself contain '='.
                    var keyValuePair = arg.Split(new[] { '=' }, 2);
                    if (keyValuePair.Length == 2)
                    {
                        switch (keyValuePair[0].ToLower())
                        {
                            case "/fbsprojectfolder":
                                fbsProjectFolder = keyValuePair[1];
                                break;
                            case "/username":
                                username = keyValuePair[1];
                                break;
                            case "/password":
                                password = keyValuePair[1];
                                break;
                            case "/defaultpassword":
                                defaultPassword = keyValuePair[1];
                                break;
                        }
                    }
                    else
                    {
                        // Only an argument without '=' can ask for help, and it must be exactly
                        // "/?". Any other argument without '=' is ignored.
                        if (keyValuePair[0] == "/?")
                        {
                            showHelp = true;
                        }
                    }
                }

                // Help wins over every other switch: it is printed and Main returns before any
                // folder check or connection is attempted.
                if (showHelp)
                {
                    Console.WriteLine(GenerateHelpText(defaultProjectFolder, DEFAULTPASSWORD));
                    return;
                }

                // The log and the HTML report sit side by side under the Continua\Import folder in
                // common application data. Both paths are handed to every helper and importer
                // below.
                var logPath = Path.Combine(
                                new[]
                                {
                                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                    "RentaRel",
                                    "Continua", "Import", "FBSImportLog.txt"
                                });

                var htmlPath = Path.Combine(
                                new[]
                                {
                                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                    "RentaRel",
                                    "Continua", "Import", "FBSImportReport.html"
                                });

                var helper = new ImportHelper(logPath, htmlPath);
                // If the folder is invalid, the credentials cannot be built or the connection
                // fails, Main simply returns and nothing further is printed here.
                if (helper.ValidateFolder(fbsProjectFolder, "fbsProjectFolder"))
                {
                    // This stays null unless CreateNetworkCredential assigns it through the out
                    // parameter.
                    NetworkCredential credentials = null;
                    if (helper.CreateNetworkCredential(username, password, out credentials))
                    {
                        var conn = new ContinuaConnection(logPath, credentials);
                        if (conn.Connect())
                        {
                            var passwordHelper = new PasswordHelper(conn, logPath, htmlPath);

                            // Both checks run before any importer, so nothing is sent to Continua
                            // if either one fails.
                            if (!passwordHelper.IsAdministrator())
                            {
                                return;
                            }

                            if (!passwordHelper.ValidatePassword(defaultPassword))
                            {
                                return;
                            }

                            // The importers' results are not checked, so a failure in one stage
                            // does not stop the stages after it. Projects and users receive the
                            // default password, while roles only need the folder.
                            var importServerProjects = new ImportFBServerProjects(conn, logPath, htmlPath);
                            importServerProjects.Import(fbsProjectFolder, defaultPassword);

                            var importRoles = new ImportFBRoles(conn, logPath, htmlPath);
                            importRoles.Import(fbsProjectFolder);

                            var importUsers = new ImportFBUsers(conn, logPath, htmlPath);
                            importUsers.Import(fbsProjectFolder, defaultPassword);

                            // This is reached after all three importers have run, whatever their
                            // outcome.
                            helper.DisplayHtmlInstructions();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is printed; the stack trace and any inner exceptions
                // are not shown.
                Console.WriteLine(string.Format("The following error occurred importing FinalBuilder Server to Continua: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Main passes in the built-in folder and constant password, so the help text lists the
        /// defaults even when other switches were supplied alongside "/?".
        /// </summary>
        private static string GenerateHelpText(string defaultProjectFolder, string defaultPassword)
        {
            var results = new StringBuilder();

            results.AppendLine("parameters:");
            results.AppendLine("/username: A Continua CI Administrator's username. This is only needed if Continua is NOT using LDAP.");
            results.AppendLine("/password: A Continua CI Administrator's password. This is only needed if Continua is NOT using LDAP.");
            results.AppendLine(string.Format("/fbsprojectfolder: Directory that stores your FinalBuilder Server data files. By default it passes in '{0}'", defaultProjectFolder));
            results.AppendLine(string.Format("/defaultpassword: Password that will be used for all Continua fields that need a password. This parameter must meet Continua CI's password policy. By default it sets all password fields to '{0}'", defaultPassword));

            return results.ToString();
        }
    }
}
