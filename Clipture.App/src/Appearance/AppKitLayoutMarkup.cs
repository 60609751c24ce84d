namespace Clipture.App.Appearance;

public static class AppKitLayoutMarkup
{
    /// <summary>The XAML namespace that AssemblyInfo.cs maps onto Clipture.App.Appearance.</summary>
    public const string XamlNamespace = "urn:clipture:appearance";
}
