/*
 * Turns an NUnit XML result stream into HTML by applying the nunit.xsl stylesheet from the site's
 * content folder, then decoding the transformed bytes as UTF-8.
 */
using System;
using System.Xml;
using System.Xml.Xsl;
using System.Xml.XPath;
using System.IO;
using System.Web;
using System.Text;

namespace Continua.Web.Builds.FileViewers
{
    public class NunitFileViewer : FileViewer
    {
        public NunitFileViewer(Guid id)
        {
            ContentType = "text/html";
            FileName = string.Format("image{0}.html", id);
        }

        public override string ContentType { get; set; }

        public override string FileName { get; set; }

        public override string Transform(Stream file, string link)
        {
            // MapPath needs a current HttpContext, so Transform only works while a web request is
            // being handled.
            var xsl = HttpContext.Current.Server.MapPath("~/areas/ci/content/nunit.xsl");
            var contents = new MemoryStream();

            var myXPathDoc = new XPathDocument(new XmlTextReader(file) { XmlResolver = null });

            var xslt = new XslCompiledTransform(enableDebug: true);
            var xsltSettings = new XsltSettings(enableDocumentFunction: true, enableScript: true);

            // The stylesheet is loaded and compiled again on every call, with document() and
            // embedded script enabled by the settings above and includes resolved through
            // XmlUrlResolver.
            xslt.Load(xsl, xsltSettings, new XmlUrlResolver());
            xslt.Transform(myXPathDoc, null, contents);

            byte[] transformedText = contents.ToArray();
            // The bytes are decoded as UTF-8, so the text is only correct when the stylesheet's
            // output encoding is UTF-8.
            return new UTF8Encoding().GetString(transformedText);
        }
    }
}
