using System.Windows;

// Themes/Generic.xaml in this assembly holds the default templates of IndigoButton, BrandPill
// and AppPill, which override their default style keys.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
