/*
 * Renders an image artifact as a small HTML page whose img tag points at the artifact's link,
 * rather than embedding the stream's bytes.
 */
using System;
using System.Xml.Xsl;
using System.Xml.XPath;
using System.IO;
using System.Web;

namespace Continua.Web.Builds.FileViewers
{
    public class ImageFileViewer : FileViewer
    {
        public ImageFileViewer(Guid id)
        {
            ContentType = "text/html";
            FileName = string.Format("image{0}.html", id);
        }

        public override string ContentType { get; set; }

        public override string FileName { get; set; }

        public override string Transform(Stream file, string link)
        {
            // The link is attribute-encoded so quotes or ampersands in it cannot end the src
            // attribute early; the stream argument is not read.
            return string.Format(@"<center><h3>Image</h3><div class=""viewerContent""><img class=""viewerImage"" src=""{0}""></img></div></center>", HttpUtility.HtmlAttributeEncode(link));
        }
    }
}
