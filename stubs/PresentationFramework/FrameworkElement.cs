// Stand-in for WPF's PresentationFramework at test run time: WPF does not run on Mono, so the
// tests load this in its place. It holds only the types the plug-in contracts name, so that the
// plug-in classes load; no panel is built from it.
[assembly: System.Reflection.AssemblyVersion("4.0.0.0")]

namespace System.Windows
{
    public class FrameworkElement
    {
    }
}

namespace System.Windows.Controls
{
    public class UserControl : FrameworkElement
    {
    }
}
