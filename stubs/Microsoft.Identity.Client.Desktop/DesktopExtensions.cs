// Stand-in for Microsoft.Identity.Client.Desktop (not served): the one member the Teams plug-in
// (034) calls. On .NET Framework, MSAL's own interactive sign-in already shows an embedded
// browser window, so the builder is handed back as it is.
namespace Microsoft.Identity.Client.Desktop
{
    public static class DesktopExtensions
    {
        public static PublicClientApplicationBuilder WithWindowsEmbeddedBrowserSupport(this PublicClientApplicationBuilder builder)
        {
            return builder;
        }
    }
}
