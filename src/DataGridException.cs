using System;

namespace Xceed.Wpf.DataGrid
{
  /// <summary>
  /// Thrown when the grid refuses an operation, such as making current an item that it doesn't hold.
  /// </summary>
  public class DataGridException : Exception
  {
    public DataGridException( string message )
      : base( message )
    {
    }
  }
}
