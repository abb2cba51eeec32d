/*
 * Attribute for methods that attaches breadcrumb text and, optionally, the name of a parent
 * action.
 */
namespace Continua.Web
{
    using System;

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class BreadcrumbAttribute : Attribute
    {
        #region Constructors

        public BreadcrumbAttribute(string text)
        {
            Text = text;
        }

        /// <summary>
        /// Chains to the single-argument constructor; without this overload ParentAction stays
        /// null.
        /// </summary>
        public BreadcrumbAttribute(string text, string parentAction)
            : this(text)
        {
            ParentAction = parentAction;
        }

        #endregion Constructors

        #region Properties

        public string Text { get; set; }

        public string ParentAction { get; set; }

        #endregion Properties
    }
}
