// Stand-in for the MaterialDesignThemes package (not served by the registry here):
// only the types, members and resource keys that Kensaku-kun uses, with code of its own.
using System.Windows;
using System.Windows.Markup;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]
