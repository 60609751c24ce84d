using System.Windows;
using System.Windows.Markup;
using Clipture.App.Appearance;

[assembly: XmlnsDefinition(
    AppKitLayoutMarkup.XamlNamespace,
    "Clipture.App.Appearance")]
