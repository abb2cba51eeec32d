/*
 * Describes one menu entry with a title, link, weight, colour and CSS classes, whose Items hold
 * child entries so menus nest as a tree.
 */
using System.Collections.Generic;

namespace Continua.Web
{
    public class Menu
    {
        public Menu(string title, UrlBuilder urlBuilder)
        {
            // Both lists start empty, so callers can add to them without a null check.
            Items = new List<Menu>();
            CssClasses = new List<string>();

            Title = title;
            Url = urlBuilder;
        }

        public string Title { get; set; }
        public UrlBuilder Url { get; set; }
        public int Weight { get; set; }
        public string Color { get; set; }

        public List<string> CssClasses { get; set; }
        public List<Menu> Items { get; set; }
    }
}
