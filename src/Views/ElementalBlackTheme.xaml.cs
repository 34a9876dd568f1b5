namespace Xceed.Wpf.DataGrid.Views
{
  /// <summary>
  /// The theme that a view with no theme of its own uses: dark side, center and back cards.
  /// </summary>
  public partial class ElementalBlackTheme : MultiSurfaceTheme
  {
    public ElementalBlackTheme()
    {
      this.InitializeComponent();
    }
  }
}
