/*
 * Finds its grid through the inherited ParentDataGridControl value and, on Loaded, subscribes to
 * that grid's generator, keeping the reference so that Unloaded detaches from the same one. Each
 * ItemsChanged event is routed by its action to one abstract hook, with the number of affected
 * containers passed as the item-UI count; any action other than Add, Move, Replace or Remove
 * counts as a reset. Subclasses supply the child list, which is created on first access.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls.Primitives;

namespace Xceed.Wpf.DataGrid
{
  /// <summary>
  /// The base of an element that lays out the grid's containers itself. While loaded, it listens
  /// to its grid's generator and hands each change to the hook that fits it.
  /// </summary>
  public abstract class DataGridItemsHost : FrameworkElement
  {
    private IList<UIElement> m_children;
    /// <summary>
    /// Kept so that Unloaded unsubscribes from the generator it subscribed to, rather than looking
    /// up the grid again.
    /// </summary>
    private ICustomItemContainerGenerator m_listenedGenerator;

    protected DataGridItemsHost()
    {
      this.Loaded += this.DataGridItemsHost_Loaded;
      this.Unloaded += this.DataGridItemsHost_Unloaded;
    }

    protected DataGridControl ParentDataGridControl
    {
      get
      {
        return DataGridControl.GetParentDataGridControl( this );
      }
    }

    protected ICustomItemContainerGenerator CustomItemContainerGenerator
    {
      get
      {
        DataGridControl dataGridControl = this.ParentDataGridControl;
        // Null outside a grid's tree, in which case Loaded subscribes to nothing.
        return ( dataGridControl != null ) ? dataGridControl.CustomItemContainerGenerator : null;
      }
    }

    protected IList<UIElement> Children
    {
      get
      {
        if( m_children == null )
        {
          m_children = this.CreateChildCollection();
        }

        return m_children;
      }
    }

    protected abstract IList<UIElement> CreateChildCollection();

    /// <summary>
    /// Add brings no containers: the generator only shifts the realized ones at or after the
    /// insertion point, so the new items have none until they are generated.
    /// </summary>
    protected abstract void OnItemsAdded( GeneratorPosition position, int index, int itemCount );

    /// <summary>
    /// For a Move the affected containers stay realized, already keyed to their items' new indexes.
    /// </summary>
    protected abstract void OnItemsMoved( GeneratorPosition position, int index, GeneratorPosition oldPosition, int oldIndex, int itemCount, int itemUICount, IList<DependencyObject> affectedContainers );

    protected abstract void OnItemsReplaced( GeneratorPosition position, int index, GeneratorPosition oldPosition, int oldIndex, int itemCount, int itemUICount, IList<DependencyObject> affectedContainers );

    /// <summary>
    /// Before this runs, the generator has dropped the removed items' containers and reported any
    /// through ContainersRemoved.
    /// </summary>
    protected abstract void OnItemsRemoved( GeneratorPosition position, int index, GeneratorPosition oldPosition, int oldIndex, int itemCount, int itemUICount, IList<DependencyObject> affectedContainers );

    /// <summary>
    /// Every realized container has been dropped, and reported as removed, before this runs.
    /// </summary>
    protected abstract void OnItemsReset();

    /// <summary>
    /// Receives containers that the generator will not reuse; with recycling on, containers
    /// unrealized by Remove are kept instead, though those dropped by item changes are still
    /// reported.
    /// </summary>
    protected abstract void OnContainersRemoved( IList<DependencyObject> removedContainers );

    private void DataGridItemsHost_Loaded( object sender, RoutedEventArgs e )
    {
      m_listenedGenerator = this.CustomItemContainerGenerator;
      if( m_listenedGenerator != null )
      {
        m_listenedGenerator.ItemsChanged += this.OnGeneratorItemsChanged;
        m_listenedGenerator.ContainersRemoved += this.OnGeneratorContainersRemoved;
      }
    }

    private void DataGridItemsHost_Unloaded( object sender, RoutedEventArgs e )
    {
      if( m_listenedGenerator != null )
      {
        m_listenedGenerator.ItemsChanged -= this.OnGeneratorItemsChanged;
        m_listenedGenerator.ContainersRemoved -= this.OnGeneratorContainersRemoved;
        m_listenedGenerator = null;
      }
    }

    private void OnGeneratorItemsChanged( object sender, CustomGeneratorChangedEventArgs e )
    {
      IList<DependencyObject> affectedContainers = e.AffectedContainers;

      switch( e.Action )
      {
        case NotifyCollectionChangedAction.Add:
          this.OnItemsAdded( e.Position, e.Index, e.ItemCount );
          break;

        case NotifyCollectionChangedAction.Move:
          this.OnItemsMoved( e.Position, e.Index, e.OldPosition, e.OldIndex, e.ItemCount, affectedContainers.Count, affectedContainers );
          break;

        case NotifyCollectionChangedAction.Replace:
          this.OnItemsReplaced( e.Position, e.Index, e.OldPosition, e.OldIndex, e.ItemCount, affectedContainers.Count, affectedContainers );
          break;

        case NotifyCollectionChangedAction.Remove:
          this.OnItemsRemoved( e.Position, e.Index, e.OldPosition, e.OldIndex, e.ItemCount, affectedContainers.Count, affectedContainers );
          break;

        default:
          this.OnItemsReset();
          break;
      }
    }

    private void OnGeneratorContainersRemoved( object sender, ContainersRemovedEventArgs e )
    {
      this.OnContainersRemoved( e.RemovedContainers );
    }
  }
}
