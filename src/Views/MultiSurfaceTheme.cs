using System;
using System.Collections.Generic;
using System.Windows.Markup;
using Xceed.Wpf.DataGrid.Views.Surfaces;

namespace Xceed.Wpf.DataGrid.Views
{
  /// <summary>
  /// Holds the surface configurations that a view's cards take.
  /// </summary>
  [ContentProperty( "SurfaceConfigurations" )]
  public class MultiSurfaceTheme
  {
    private readonly List<SurfaceConfiguration> m_surfaceConfigurations = new List<SurfaceConfiguration>();

    public List<SurfaceConfiguration> SurfaceConfigurations
    {
      get
      {
        return m_surfaceConfigurations;
      }
    }

    /// <summary>
    /// Returns the first configuration that matches, or null.
    /// </summary>
    public SurfaceConfiguration GetSurfaceConfiguration( Predicate<SurfaceConfiguration> match )
    {
      return m_surfaceConfigurations.Find( match );
    }
  }
}
