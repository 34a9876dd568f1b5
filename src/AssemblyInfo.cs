using System.Windows;

// Generic.xaml, which holds the grid's default style, lies in this assembly.
[assembly: ThemeInfo( ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly )]
