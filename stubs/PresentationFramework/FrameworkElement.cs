// Stand-in for WPF's PresentationFramework at test run time: WPF does not run on Mono, so the
// tests load this in its place. It holds the types the plug-in contracts name, so that the
// plug-in classes load, and the loader a panel's constructor calls, which loads no XAML: a panel
// is built with its properties and events only.
[assembly: System.Reflection.AssemblyVersion("4.0.0.0")]

namespace System.Windows
{
    public class FrameworkElement
    {
    }

    public class Application
    {
        public static void LoadComponent(object component, Uri resourceLocator)
        {
        }
    }
}

namespace System.Windows.Controls
{
    public class UserControl : FrameworkElement
    {
    }
}
