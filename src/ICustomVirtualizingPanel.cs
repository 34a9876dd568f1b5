namespace Xceed.Wpf.DataGrid
{
  /// <summary>
  /// Implemented by an items host that realizes only part of the grid's items.
  /// </summary>
  public interface ICustomVirtualizingPanel
  {
    /// <summary>
    /// Brings the item at the given index into view.
    /// </summary>
    void BringIntoView( int index );
  }
}
