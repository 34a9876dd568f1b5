/*
 * Shows the eight planet names in the window's grid, set as its items source once the XAML is
 * loaded.
 */
using System.Collections.ObjectModel;
using System.Windows;

namespace CardflowExample
{
  public partial class MainWindow : Window
  {
    public MainWindow()
    {
      this.InitializeComponent();

      this.dataGrid.ItemsSource = new ObservableCollection<string>
      {
        "Mercury", "Venus", "Earth", "Mars", "Jupiter", "Saturn", "Uranus", "Neptune"
      };
    }
  }
}
