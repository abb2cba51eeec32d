namespace Continua.Web
{
    /// <summary>
    /// One link of the breadcrumb trail; a node with no URL is the current page.
    /// </summary>
    public class BreadcrumbNode
    {
        public BreadcrumbNode(string text, string url)
        {
            Text = text;
            Url = url;
        }

        public string Text { get; private set; }

        public string Url { get; private set; }
    }
}
