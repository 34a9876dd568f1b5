using System.Windows;
using System.Windows.Controls;
using Xceed.Wpf.DataGrid.Views.Surfaces;

namespace Xceed.Wpf.DataGrid.Views
{
  /// <summary>
  /// A view whose containers show the surface that its theme gives their position.
  /// </summary>
  public abstract class MultiSurfaceViewBase : DependencyObject
  {
    public static readonly DependencyProperty ThemeProperty =
      DependencyProperty.Register(
      "Theme",
      typeof( MultiSurfaceTheme ),
      typeof( MultiSurfaceViewBase ),
      new PropertyMetadata( null ) );

    /// <summary>
    /// The configuration that a container shows now. A change gives the container, the grid's
    /// ContentPresenter, that configuration's template, or none when it is null, so that the item
    /// shows plainly.
    /// </summary>
    private static readonly DependencyProperty CoercedSurfaceConfigurationProperty =
      DependencyProperty.RegisterAttached(
      "CoercedSurfaceConfiguration",
      typeof( SurfaceConfiguration ),
      typeof( MultiSurfaceViewBase ),
      new PropertyMetadata( null, HandleCoercedSurfaceConfigurationChanged ) );

    public MultiSurfaceTheme Theme
    {
      get
      {
        return ( MultiSurfaceTheme )GetValue( ThemeProperty );
      }
      set
      {
        SetValue( ThemeProperty, value );
      }
    }

    public static void SetCoercedSurfaceConfiguration( DependencyObject element, SurfaceConfiguration value )
    {
      element.SetValue( CoercedSurfaceConfigurationProperty, value );
    }

    private static void HandleCoercedSurfaceConfigurationChanged( DependencyObject sender, DependencyPropertyChangedEventArgs e )
    {
      ContentPresenter container = sender as ContentPresenter;
      if( container == null )
        return;

      SurfaceConfiguration surfaceConfiguration = e.NewValue as SurfaceConfiguration;
      if( surfaceConfiguration != null )
      {
        container.ContentTemplate = surfaceConfiguration.ContentTemplate;
      }
      else
      {
        container.ClearValue( ContentPresenter.ContentTemplateProperty );
      }
    }
  }
}
