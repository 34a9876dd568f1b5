using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls.Primitives;

namespace Xceed.Wpf.DataGrid
{
  /// <summary>
  /// The grid's container generator, as its items host uses it.
  /// </summary>
  public interface ICustomItemContainerGenerator
  {
    int ItemCount
    {
      get;
    }

    /// <summary>
    /// When true, unrealized containers are kept for reuse instead of being reported as removed.
    /// </summary>
    bool IsRecyclingEnabled
    {
      get;
      set;
    }

    /// <summary>
    /// Raised after the grid's items changed, once the realized containers follow the change.
    /// </summary>
    event EventHandler<CustomGeneratorChangedEventArgs> ItemsChanged;

    /// <summary>
    /// Raised with the containers that the generator dropped and will not use again.
    /// </summary>
    event EventHandler<ContainersRemovedEventArgs> ContainersRemoved;

    /// <summary>
    /// Returns the index of the item that the container is realized for, or -1.
    /// </summary>
    int GetRealizedIndexForContainer( DependencyObject container );
  }

  public class CustomGeneratorChangedEventArgs : EventArgs
  {
    internal CustomGeneratorChangedEventArgs( NotifyCollectionChangedAction action, GeneratorPosition position, int index,
      GeneratorPosition oldPosition, int oldIndex, int itemCount, IList<DependencyObject> affectedContainers )
    {
      this.Action = action;
      this.Position = position;
      this.Index = index;
      this.OldPosition = oldPosition;
      this.OldIndex = oldIndex;
      this.ItemCount = itemCount;
      this.AffectedContainers = affectedContainers;
    }

    public NotifyCollectionChangedAction Action
    {
      get;
      private set;
    }

    public GeneratorPosition Position
    {
      get;
      private set;
    }

    public int Index
    {
      get;
      private set;
    }

    public GeneratorPosition OldPosition
    {
      get;
      private set;
    }

    public int OldIndex
    {
      get;
      private set;
    }

    public int ItemCount
    {
      get;
      private set;
    }

    /// <summary>
    /// The realized containers of the items that the change touched: its item-UI count is their number.
    /// </summary>
    public IList<DependencyObject> AffectedContainers
    {
      get;
      private set;
    }
  }

  public class ContainersRemovedEventArgs : EventArgs
  {
    internal ContainersRemovedEventArgs( IList<DependencyObject> removedContainers )
    {
      this.RemovedContainers = removedContainers;
    }

    public IList<DependencyObject> RemovedContainers
    {
      get;
      private set;
    }
  }
}
