namespace ImportFBS
{
    using System;
    using System.Linq;
    using System.IO;
    using Continua.Import;
    using System.Xml.XPath;

    /// <summary>
    /// Abstract class used to house common attributes/methods to import certain FBS files.
    /// </summary>
    /// <seealso cref="ContinuaImport"/>
    public abstract class FBSImport : ContinuaImport
    {
        /// <summary>
        /// Set by each subclass constructor to the data file name; Import reads this file from the
        /// project folder.
        /// </summary>
        protected string importFile;

        protected const string XSINAMESPACE = "http://www.w3.org/2001/XMLSchema-instance";

        /// <summary>
        /// Initializes a new instance of the <see cref="FBSImport"/> class.
        /// </summary>
        /// <param name="conn">Continua connection object.</param>
        /// <param name="logPath">Path to the FBSImportLog.txt file.</param>
        /// <param name="htmlPath">Path to the FBSImportReport.html file.</param>
        public FBSImport(ContinuaConnection conn, string logPath, string htmlPath) :base(conn, logPath, htmlPath)
        {
        }

        /// <summary>
        /// Loads the XML file associated to an imported class.
        /// </summary>
        /// <param name="fbsProjectFolder">The FinalBuilder Server folder where the data files are located.</param>
        /// <returns>True if the file is able to be loaded; false otherwise.</returns>
        public virtual bool Import(string fbsProjectFolder)
        {
            if (Directory.Exists(fbsProjectFolder))
            {
                // A trailing '/' means the folder is used as is; any other last character,
                // including '\', gets '/' added, so "C:\Data\" gives "C:\Data\/FBRoles.xml", which
                // Windows still resolves.
                var file = string.Format(fbsProjectFolder.Last().Equals('/') ? "{0}{1}" : "{0}/{1}", fbsProjectFolder, importFile);

                try
                {
                    if (File.Exists(file))
                    {
                        // The whole document is parsed here, so a malformed file ends up in the
                        // catch below and not later during iteration.
                        XmlDoc = new XPathDocument(file);
                    }
                    else
                    {
                        Log.WriteLine("The specified file, '{0}' does not exist.", file);
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    // Any load failure is logged and turned into false, so callers only check the
                    // return value and never see the exception.
                    Log.WriteLine("The following error occurred accessing {1}: '{0}'", ex.Message, file);
                    return false;
                }
            }
            else
            {
                Log.WriteLine("'{0}' is not a valid directory.", fbsProjectFolder);
                return false;
            }
            return true;
        }
    }
}
