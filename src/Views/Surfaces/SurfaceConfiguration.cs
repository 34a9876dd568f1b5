using System.Windows;

namespace Xceed.Wpf.DataGrid.Views.Surfaces
{
  /// <summary>
  /// What a card shows in the positions that a theme gives this configuration.
  /// </summary>
  public class SurfaceConfiguration : DependencyObject
  {
    public static readonly DependencyProperty ContentTemplateProperty =
      DependencyProperty.Register(
      "ContentTemplate",
      typeof( DataTemplate ),
      typeof( SurfaceConfiguration ),
      new PropertyMetadata( null ) );

    public DataTemplate ContentTemplate
    {
      get
      {
        return ( DataTemplate )GetValue( ContentTemplateProperty );
      }
      set
      {
        SetValue( ContentTemplateProperty, value );
      }
    }
  }
}
