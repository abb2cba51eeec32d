/*
 * Picks a viewer from a lowercased viewer-type name and uses it to turn an artifact stream into an
 * HTML string. The chosen viewer's content type and download file name come back through out
 * parameters. Each concrete viewer sets both properties in its constructor, so they are ready
 * before Transform runs. When the name matches no known viewer, all three results are empty
 * strings and the stream is never read.
 */
using System;
using System.IO;
using System.Web;
using System.Xml.Xsl;
using System.Xml.XPath;
using Continua.Modules.Builds.Common;


namespace Continua.Web.Builds.FileViewers
{
    public abstract class FileViewer
    {
        public abstract string Transform(Stream file, string link);

        public abstract string ContentType { get; set; }

        public abstract string FileName { get; set; }

        public static string GetOutput(Guid id, Stream file, string viewerType, string regularLink, out string contentType, out string fileName)
        {
            string output = string.Empty;
            contentType = string.Empty;
            fileName = string.Empty;

            FileViewer viewer = null;

            // The name is lowercased before the lookup, so it only matches table entries that are
            // lowercase; a null viewerType throws here.
            viewerType = viewerType.ToLower();

            if (viewerType == ArtifactRuleMessage.ViewerTypes[ArtifactViewerTypes.Nunit])
                viewer = new NunitFileViewer(id);

            if (viewerType == ArtifactRuleMessage.ViewerTypes[ArtifactViewerTypes.Image])
                viewer = new ImageFileViewer(id);

            if (viewerType == ArtifactRuleMessage.ViewerTypes[ArtifactViewerTypes.Variables])
                viewer = new VariablesFileViewer(id);

            if (viewer != null)
            {
                output = viewer.Transform(file, regularLink);
                contentType = viewer.ContentType;
                fileName = viewer.FileName;
            }

            return output;
        }
    }
}
