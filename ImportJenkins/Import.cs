/*
 * Runs the command-line import from parsed "/name=value" arguments. It either prints usage text,
 * or builds log and report paths and checks, in this order, the source folder, the credentials,
 * the connection, administrator rights and the default password. Only when every check passes does
 * it hand the folder and password to ImportProjects and then show the HTML instructions. A failed
 * check returns without importing. Any exception is reduced to its message on the console.
 */
using Continua.Common;
using Continua.Import;
using System;
using System.Text;

namespace ImportJenkins
{
    class Import
    {
        /// <summary>
        /// Used for jenkinsFolder when no /jenkinsfolder argument is given, and shown as the
        /// default in the usage text.
        /// </summary>
        const string JENKINSFOLDER = @"C:/Program Files (x86)/Jenkins";
        /// <summary>
        /// Used for defaultPassword unless /defaultpassword overrides it; it is checked by
        /// ValidatePassword before the import and then passed to ImportProjects.
        /// </summary>
        const string DEFAULTPASSWORD = "Temp123";

        static void Main(string[] args)
        {
            try
            {
                //Set defaults
                string jenkinsFolder = JENKINSFOLDER;
                // Stay empty unless /username and /password are given; they are passed to
                // CreateNetworkCredential as they are.
                string userName = "";
                string password = "";
                string defaultPassword = DEFAULTPASSWORD;
                bool help = false;

                //Get parameters
                foreach (var arg in args)
                {
                    // Only arguments of the form "/name=value" are read. Only the first '=' splits,
                    // so a value may itself contain '='.
                    var propertyStrings = arg.Split(new char[] { '=' }, 2);
                    if (propertyStrings.Length == 2)
                    {
                        // Option names match case-insensitively and unknown names are ignored. For
                        // example, "/JenkinsFolder=D:/ci" sets jenkinsFolder to "D:/ci", and a
                        // repeated option keeps its last value.
                        switch (propertyStrings[0].ToLower())
                        {
                            case "/jenkinsfolder": jenkinsFolder = propertyStrings[1]; break;
                            case "/username": userName = propertyStrings[1]; break;
                            case "/password": password = propertyStrings[1]; break;
                            case "/defaultpassword": defaultPassword = propertyStrings[1]; break;
                        }
                    }
                    else if (propertyStrings[0] == "/?")
                    {
                        help = true;
                    }
                }

                //Create paths
                if(help == true)
                {
                    Console.WriteLine(GenerateHelpText(JENKINSFOLDER, DEFAULTPASSWORD));
                    return;
                }

                // Both the log and the report go under fixed subfolders of the machine-wide
                // application-data folder, whatever folder was passed in.
                string logPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RentaRel", "Continua", "Import", "JenkinsImportLog.txt"); 
                string htmlPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RentaRel", "Continua", "Import", "JenkinsImportReport.html"); 

                //start import
                ImportHelper ih = new ImportHelper(logPath, htmlPath);
                if (ih.ValidateFolder(jenkinsFolder, "jenkinsFolder"))
                {
                    System.Net.NetworkCredential cred = null;
                    // cred is filled through the out parameter, and a false result ends the run
                    // before any connection is attempted.
                    if(ih.CreateNetworkCredential(userName, password, out cred))
                    {
                        ContinuaConnection cc = new ContinuaConnection(logPath, cred);
                        if (cc.Connect())
                        {

                            // The administrator and password checks come after Connect because
                            // PasswordHelper is built on the live connection.
                            Continua.Import.PasswordHelper ph = new Continua.Import.PasswordHelper(cc, logPath, htmlPath);
                            if(ph.IsAdministrator() == false)
                            {
                                //Only administors can import Jenkins
                                return;
                            }

                            if(ph.ValidatePassword(defaultPassword) == false)
                            {
                                return;
                            }

                            var ip = new ImportProjects(cc, logPath, htmlPath);
                            // ImportProjects.Import catches its own exceptions, so the
                            // instructions are shown even when the import logs an error.
                            ip.Import(jenkinsFolder, defaultPassword);
                            ih.DisplayHtmlInstructions();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Only the exception message is printed; the stack trace is not.
                Console.WriteLine("The following error occurred importing Jenkins to Continua: {0}", e.Message);
                return;
            }
        }
        

        /// <summary>
        /// Builds one line per option and puts the given defaults into the folder and password
        /// lines.
        /// </summary>
        private static string GenerateHelpText(string jenkinsFolder, string defaultPassword)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("parameters:");
            sb.AppendLine("/username: A Continua CI Administrator's username. This is only needed if Continua is NOT using LDAP.");
            sb.AppendLine("/password: A Continua CI Administrator's password. This is only needed if Continua is NOT using LDAP.");
            sb.AppendLine(string.Format("/jenkinsfolder: The home directory of Jenkins. The directory can be found under the configure section of jenkins. By default it passes in {0}", jenkinsFolder));
            sb.AppendLine("/logpath: The directory / .txt file where log information will be written. By default it writes to the /jenkinsfolder.");
            sb.AppendLine("/instructionspath: The directory / .html file where instructions regarding getting the imported projects will be written. By default it writes to the /jenkinsfolder.");
            sb.AppendLine(string.Format("/defaultpassword: Password that gets used for all Continua fields that need a password. By default this is set to '{0}'", defaultPassword));
            
            return sb.ToString();
        }
    }
}
