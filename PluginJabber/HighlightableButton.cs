/*
 * Subclass of Button that adds an IsHighlighted dependency property, false by default, so styles,
 * triggers and bindings can react to it.
 */
using System.Windows;
using System.Windows.Controls;

namespace PluginJabber
{
    class HighlightableButton : Button
    {
        public static readonly DependencyProperty IsHighlightedProperty
            = DependencyProperty.Register("IsHighlighted", typeof(bool), typeof(HighlightableButton), new FrameworkPropertyMetadata(false));


        public bool IsHighlighted {
            get { return (bool) GetValue(IsHighlightedProperty); }
            set { SetValue(IsHighlightedProperty, value); }
        }
        
    }
}
