using System;

namespace Xceed.Wpf.DataGrid.Views
{
  /// <summary>
  /// The card positions that a SurfaceConfiguration serves.
  /// </summary>
  [Flags]
  public enum CardflowView3DSurfaces
  {
    None = 0,
    Left = 1,
    Center = 2,
    Right = 4,
    Back = 8
  }
}
