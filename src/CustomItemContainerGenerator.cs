using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Xceed.Wpf.DataGrid
{
  /// <summary>
  /// The grid's own generator over its Items. Realized containers are kept by item index, sorted,
  /// so a container's rank in that list is the Index of its GeneratorPosition. The containers
  /// themselves are created, prepared and cleared by the grid.
  /// </summary>
  internal class CustomItemContainerGenerator : ICustomItemContainerGenerator, IItemContainerGenerator
  {
    private readonly DataGridControl m_dataGridControl;
    private SortedList<int, DependencyObject> m_realizedContainers = new SortedList<int, DependencyObject>();
    private readonly Stack<DependencyObject> m_recycledContainers = new Stack<DependencyObject>();
    private bool m_isRecyclingEnabled;

    // The generation pass: the next item index and the step toward the following one (0 when no
    // pass is running).
    private int m_nextIndex;
    private int m_direction;

    internal CustomItemContainerGenerator( DataGridControl dataGridControl )
    {
      m_dataGridControl = dataGridControl;
      ( ( INotifyCollectionChanged )dataGridControl.Items ).CollectionChanged += this.OnItemsCollectionChanged;
    }

    public event EventHandler<CustomGeneratorChangedEventArgs> ItemsChanged;

    public event EventHandler<ContainersRemovedEventArgs> ContainersRemoved;

    public int ItemCount
    {
      get
      {
        return m_dataGridControl.Items.Count;
      }
    }

    public bool IsRecyclingEnabled
    {
      get
      {
        return m_isRecyclingEnabled;
      }
      set
      {
        m_isRecyclingEnabled = value;
      }
    }

    public int GetRealizedIndexForContainer( DependencyObject container )
    {
      int rank = m_realizedContainers.IndexOfValue( container );
      return ( rank >= 0 ) ? m_realizedContainers.Keys[ rank ] : -1;
    }

    public int IndexFromItem( object item )
    {
      return m_dataGridControl.Items.IndexOf( item );
    }

    public object ItemFromIndex( int index )
    {
      return m_dataGridControl.Items[ index ];
    }

    /// <summary>
    /// A realized item gives (its rank, 0). Any other gives the rank of the last realized item
    /// before it and the distance from that one: with none before it, (-1, itemIndex + 1).
    /// </summary>
    public GeneratorPosition GeneratorPositionFromIndex( int itemIndex )
    {
      IList<int> indexes = m_realizedContainers.Keys;
      int rank = -1;
      while( ( rank + 1 < indexes.Count ) && ( indexes[ rank + 1 ] <= itemIndex ) )
      {
        rank++;
      }

      return new GeneratorPosition( rank, itemIndex - ( ( rank >= 0 ) ? indexes[ rank ] : -1 ) );
    }

    public int IndexFromGeneratorPosition( GeneratorPosition position )
    {
      int realizedIndex = ( position.Index >= 0 ) ? m_realizedContainers.Keys[ position.Index ] : -1;
      return realizedIndex + position.Offset;
    }

    public IDisposable StartAt( GeneratorPosition position, GeneratorDirection direction, bool allowStartAtRealizedItem )
    {
      m_direction = ( direction == GeneratorDirection.Forward ) ? 1 : -1;
      m_nextIndex = this.IndexFromGeneratorPosition( position );

      if( ( position.Offset == 0 ) && !allowStartAtRealizedItem )
      {
        m_nextIndex += m_direction;
      }

      return new GenerationPass( this );
    }

    /// <summary>
    /// Returns the container already realized at the next index, else a recycled one or a new one
    /// from the grid, or null past the items or outside a pass.
    /// </summary>
    public DependencyObject GenerateNext( out bool isNewlyRealized )
    {
      isNewlyRealized = false;
      int index = m_nextIndex;

      if( ( m_direction == 0 ) || ( index < 0 ) || ( index >= this.ItemCount ) )
        return null;

      m_nextIndex += m_direction;

      DependencyObject container;
      if( !m_realizedContainers.TryGetValue( index, out container ) )
      {
        container = ( m_recycledContainers.Count > 0 )
          ? m_recycledContainers.Pop()
          : m_dataGridControl.CreateContainer();

        m_realizedContainers.Add( index, container );
        isNewlyRealized = true;
      }

      return container;
    }

    public void PrepareItemContainer( DependencyObject container )
    {
      int index = this.GetRealizedIndexForContainer( container );
      m_dataGridControl.PrepareContainer( container, m_dataGridControl.Items[ index ] );
    }

    /// <summary>
    /// Unrealizes count realized containers from the one at the position, which must be realized.
    /// </summary>
    public void Remove( GeneratorPosition position, int count )
    {
      if( position.Offset != 0 )
        throw new ArgumentException( "The position must be that of a realized item.", "position" );

      List<DependencyObject> removedContainers = new List<DependencyObject>();

      for( int i = 0; i < count; i++ )
      {
        int index = m_realizedContainers.Keys[ position.Index ];
        DependencyObject container = m_realizedContainers.Values[ position.Index ];
        m_realizedContainers.RemoveAt( position.Index );

        m_dataGridControl.ClearContainer( container, m_dataGridControl.Items[ index ] );

        if( m_isRecyclingEnabled )
        {
          m_recycledContainers.Push( container );
        }
        else
        {
          removedContainers.Add( container );
        }
      }

      this.RaiseContainersRemoved( removedContainers );
    }

    /// <summary>
    /// Moves the realized containers to their items' new indexes, drops those of removed and
    /// replaced items (all of them on Reset), reports those as removed, then tells of the change.
    /// </summary>
    private void OnItemsCollectionChanged( object sender, NotifyCollectionChangedEventArgs e )
    {
      int index = e.NewStartingIndex;
      int oldIndex = e.OldStartingIndex;
      int itemCount = ( e.Action == NotifyCollectionChangedAction.Add )
        ? e.NewItems.Count
        : ( ( e.OldItems != null ) ? e.OldItems.Count : 0 );
      GeneratorPosition oldPosition = this.GeneratorPositionFromIndex( oldIndex );
      List<DependencyObject> affectedContainers;

      switch( e.Action )
      {
        case NotifyCollectionChangedAction.Add:
          affectedContainers = new List<DependencyObject>();
          this.ReindexContainers( i => ( i >= index ) ? i + itemCount : i );
          break;

        case NotifyCollectionChangedAction.Remove:
          affectedContainers = this.DropContainers( oldIndex, itemCount );
          this.ReindexContainers( i => ( i >= oldIndex + itemCount ) ? i - itemCount : i );
          break;

        case NotifyCollectionChangedAction.Replace:
          affectedContainers = this.DropContainers( oldIndex, itemCount );
          break;

        case NotifyCollectionChangedAction.Move:
          affectedContainers = new List<DependencyObject>();
          for( int i = oldIndex; i < oldIndex + itemCount; i++ )
          {
            DependencyObject container;
            if( m_realizedContainers.TryGetValue( i, out container ) )
            {
              affectedContainers.Add( container );
            }
          }

          // The moved items leave their old place, then the others close up and open again at the new one.
          this.ReindexContainers( delegate( int i )
          {
            if( ( i >= oldIndex ) && ( i < oldIndex + itemCount ) )
              return i - oldIndex + index;

            int closedUp = ( i >= oldIndex + itemCount ) ? i - itemCount : i;
            return ( closedUp >= index ) ? closedUp + itemCount : closedUp;
          } );
          break;

        default:
          affectedContainers = this.DropContainers( 0, int.MaxValue );
          break;
      }

      if( e.Action != NotifyCollectionChangedAction.Move )
      {
        this.RaiseContainersRemoved( affectedContainers );
      }

      EventHandler<CustomGeneratorChangedEventArgs> handler = this.ItemsChanged;
      if( handler != null )
      {
        handler( this, new CustomGeneratorChangedEventArgs( e.Action, this.GeneratorPositionFromIndex( index ), index,
          oldPosition, oldIndex, itemCount, affectedContainers ) );
      }
    }

    private List<DependencyObject> DropContainers( int start, int count )
    {
      List<DependencyObject> droppedContainers = new List<DependencyObject>();

      foreach( int index in new List<int>( m_realizedContainers.Keys ) )
      {
        if( ( index >= start ) && ( index - start < count ) )
        {
          droppedContainers.Add( m_realizedContainers[ index ] );
          m_realizedContainers.Remove( index );
        }
      }

      return droppedContainers;
    }

    private void ReindexContainers( Func<int, int> newIndexOf )
    {
      SortedList<int, DependencyObject> reindexedContainers = new SortedList<int, DependencyObject>();

      foreach( KeyValuePair<int, DependencyObject> pair in m_realizedContainers )
      {
        reindexedContainers.Add( newIndexOf( pair.Key ), pair.Value );
      }

      m_realizedContainers = reindexedContainers;
    }

    private void RaiseContainersRemoved( List<DependencyObject> removedContainers )
    {
      EventHandler<ContainersRemovedEventArgs> handler = this.ContainersRemoved;
      if( ( handler != null ) && ( removedContainers.Count > 0 ) )
      {
        handler( this, new ContainersRemovedEventArgs( removedContainers ) );
      }
    }

    #region IItemContainerGenerator members that nothing calls

    ItemContainerGenerator IItemContainerGenerator.GetItemContainerGeneratorForPanel( Panel panel )
    {
      throw new NotSupportedException();
    }

    IDisposable IItemContainerGenerator.StartAt( GeneratorPosition position, GeneratorDirection direction )
    {
      return this.StartAt( position, direction, false );
    }

    DependencyObject IItemContainerGenerator.GenerateNext()
    {
      bool isNewlyRealized;
      return this.GenerateNext( out isNewlyRealized );
    }

    void IItemContainerGenerator.RemoveAll()
    {
      this.Remove( new GeneratorPosition( 0, 0 ), m_realizedContainers.Count );
    }

    #endregion

    /// <summary>
    /// Ends the generation pass that StartAt began.
    /// </summary>
    private sealed class GenerationPass : IDisposable
    {
      private readonly CustomItemContainerGenerator m_generator;

      public GenerationPass( CustomItemContainerGenerator generator )
      {
        m_generator = generator;
      }

      public void Dispose()
      {
        m_generator.m_direction = 0;
      }
    }
  }
}
