namespace Xceed.Wpf.DataGrid
{
  /// <summary>
  /// The grid's context, as items hosts see it.
  /// </summary>
  internal class DataGridContext
  {
    private readonly DataGridControl m_dataGridControl;

    internal DataGridContext( DataGridControl dataGridControl )
    {
      m_dataGridControl = dataGridControl;
    }

    internal object InternalCurrentItem
    {
      get
      {
        return m_dataGridControl.CurrentItem;
      }
    }
  }
}
