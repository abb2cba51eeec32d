/*
 * An action filter that compresses the response with gzip or deflate, whichever the request's
 * Accept-Encoding ranks highest through AcceptList.
 */
using System.IO.Compression;
using System.Linq;
using System.Web.Mvc;


namespace Continua.Web.Compression
{
    public sealed class CompressFilterAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            GZipEncodePage(filterContext);
        }


        private static void GZipEncodePage(ActionExecutingContext filterContext)
        {
            var request = filterContext.HttpContext.Request;
            var supportedEncodings = new[] { "gzip", "deflate" };
            var acceptedEncodings = new AcceptList(request.Headers["Accept-Encoding"], supportedEncodings);

            // This is null when no accepted encoding is supported. Null matches no case, so the
            // response is left uncompressed.
            var encoding = acceptedEncodings.FirstOrDefault();
            var response = filterContext.HttpContext.Response;
            switch (encoding)
            {
                case "gzip":
                    // Removing the header first keeps a single Content-Encoding header. The
                    // compressing stream wraps the current filter, so the compressed bytes flow
                    // into it.
                    response.Headers.Remove("Content-Encoding");
                    response.AppendHeader("Content-Encoding", "gzip");
                    response.Filter = new GZipStream(response.Filter, CompressionMode.Compress);
                    break;
                case "deflate":
                    response.Headers.Remove("Content-Encoding");
                    response.AppendHeader("Content-Encoding", "deflate");
                    response.Filter = new DeflateStream(response.Filter, CompressionMode.Compress);
                    break;
                case "identity":
                    break;
            }
            // Added in every case so caches keep separate copies for each Accept-Encoding value.
            response.AppendHeader("Vary", "Accept-Encoding");
        }
    }
}
