using System.Windows;

// The default looks of PagePresenter, Dashboard, Error, StatusControl, BioFeedback, DragIcon and
// EnhancedTree are in Themes/Generic.xaml.
[assembly: ThemeInfo( ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly )]
