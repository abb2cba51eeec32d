/*
 * Turns an XML variables artifact into HTML by applying the variables.xsl stylesheet from the
 * site's content folder, then decoding the transformed bytes as UTF-8.
 */
using System;
using System.IO;
using System.Text;
using System.Web;
using System.Xml;
using System.Xml.Xsl;
using System.Xml.XPath;

namespace Continua.Web.Builds.FileViewers
{
    public class VariablesFileViewer : FileViewer
    {
        public VariablesFileViewer(Guid id)
        {
            ContentType = "text/html";
            FileName = string.Format("variables{0}.html", id);
        }

        public override string ContentType { get; set; }

        public override string FileName { get; set; }

        public override string Transform(Stream file, string link)
        {
            // MapPath needs a current HttpContext, so this viewer only works while a web request
            // is being handled.
            var xsl = HttpContext.Current.Server.MapPath("~/areas/ci/content/variables.xsl");
            var contents = new MemoryStream();

            var myXPathDoc = new XPathDocument(new XmlTextReader(file) { XmlResolver = null });

            var xslt = new XslCompiledTransform(enableDebug: true);
            var xsltSettings = new XsltSettings(enableDocumentFunction: true, enableScript: true);

            // The stylesheet is compiled again on every call, and the settings allow its
            // document() calls and embedded scripts.
            xslt.Load(xsl, xsltSettings, new XmlUrlResolver());
            xslt.Transform(myXPathDoc, null, contents);

            var transformedText = contents.ToArray();
            // The buffer is read whole and decoded as UTF-8, which must match the stylesheet's
            // output encoding.
            return new UTF8Encoding().GetString(transformedText);
        }
    }
}
