using System.Windows;

// The default looks of PagePresenter, Dashboard and Error are in Themes/Generic.xaml.
[assembly: ThemeInfo( ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly )]
