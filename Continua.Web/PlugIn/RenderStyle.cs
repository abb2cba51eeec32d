/*
 * Whether plug-in output is laid out as divs or a table.
 */
namespace Continua.Web.PlugIn
{
    public enum RenderStyle
    {
        Div,
        Table
    }
}
