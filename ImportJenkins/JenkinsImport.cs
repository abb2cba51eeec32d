/*
 * Base class for the Jenkins importers; it loads a job's XML file into XmlDoc, which is inherited
 * from ContinuaImport.
 */
using System;
using System.Linq;
using System.Xml.XPath;
using System.IO;
using Continua.Import;

namespace ImportJenkins
{
	public abstract class JenkinsImport : ContinuaImport
	{
		public JenkinsImport(ContinuaConnection conn, string logPath, string htmlPath) : base(conn, logPath, htmlPath)
		{
		}
		/// <summary>
		/// Joins path and file name with exactly one slash, so "jobs/a" and "jobs/a/" both give
		/// "jobs/a/config.xml". Returns true only after XmlDoc has been set; a missing file or a
		/// parse error is logged, returns false, and leaves XmlDoc unchanged.
		/// </summary>
		public virtual bool LoadXml(string path, string xml = "config.xml")
		{
			string file = string.Format(
				path.Last().Equals('/') ? "{0}{1}" : "{0}/{1}",
				path, xml);
			try
			{
				if (File.Exists(file))
				{
					XmlDoc = new XPathDocument(file);
					return true;
				}
				else
				{
					Log.WriteLine("The specified file, '{0}' does not exist.", file);
					return false;
				}
			}
			catch (Exception ex)
			{
				Log.WriteLine("The following error occurred accessing {1}: '{0}'", ex.Message, file);
				return false;
			}
		}
	}
}
