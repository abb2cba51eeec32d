/*
 * Acts as an MVC view that writes each renderer's string output to the writer in list order,
 * without using the view context.
 */
namespace Continua.Web.PlugIn
{
    using System.Collections.Generic;
    using System.Web;
    using System.IO;
    using System.Web.Mvc;

    public class PlugInPropertyRendererList : System.Web.Mvc.IView
    {
        public PlugInPropertyRendererList()
        {
            // Starts empty, so Render writes nothing until renderers are added.
            Renderers = new List<PlugInPropertyRenderer>();
        }

        public IList<PlugInPropertyRenderer> Renderers
        {
            get;
            set;
        }

        public void Render(System.Web.Mvc.ViewContext viewContext, System.IO.TextWriter writer)
        {
            foreach (PlugInPropertyRenderer renderer in Renderers)
            {
                writer.Write(renderer.RenderToString());
            }
        }
    }
}
