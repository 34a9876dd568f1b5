using System.Windows;
using System.Windows.Input;
using Xceed.Wpf.DataGrid.Views.Surfaces;

namespace Xceed.Wpf.DataGrid.Views
{
  /// <summary>
  /// The view that shows a grid's items as 3D cards through CardflowItemsHost.
  /// </summary>
  public class CardflowView3D : MultiSurfaceViewBase
  {
    /// <summary>
    /// Flips the center card. CardflowItemsHost handles it.
    /// </summary>
    public static readonly RoutedCommand FlipCenterCard = new RoutedCommand( "FlipCenterCard", typeof( CardflowView3D ) );

    /// <summary>
    /// The card positions that a theme's SurfaceConfiguration serves.
    /// </summary>
    public static readonly DependencyProperty SurfacesProperty =
      DependencyProperty.RegisterAttached(
      "Surfaces",
      typeof( CardflowView3DSurfaces ),
      typeof( CardflowView3D ),
      new PropertyMetadata( CardflowView3DSurfaces.None ) );

    public static CardflowView3DSurfaces GetSurfaces( SurfaceConfiguration surfaceConfiguration )
    {
      return ( CardflowView3DSurfaces )surfaceConfiguration.GetValue( SurfacesProperty );
    }

    public static void SetSurfaces( SurfaceConfiguration surfaceConfiguration, CardflowView3DSurfaces value )
    {
      surfaceConfiguration.SetValue( SurfacesProperty, value );
    }
  }
}
