using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Xceed.Wpf.DataGrid.Views;

namespace Xceed.Wpf.DataGrid
{
  /// <summary>
  /// An ItemsControl whose default template (Themes/Generic.xaml) hosts a CardflowItemsHost in a
  /// ScrollViewer. The grid's own generator realizes the host's containers, and CurrentItem follows
  /// the current item of Items both ways.
  /// </summary>
  public class DataGridControl : ItemsControl, INotifyPropertyChanged
  {
    /// <summary>
    /// Inherited, and set by the grid on itself and on each container it creates, so that the host
    /// and every container find their grid.
    /// </summary>
    private static readonly DependencyProperty ParentDataGridControlProperty =
      DependencyProperty.RegisterAttached(
      "ParentDataGridControl",
      typeof( DataGridControl ),
      typeof( DataGridControl ),
      new FrameworkPropertyMetadata( null, FrameworkPropertyMetadataOptions.Inherits ) );

    public static readonly DependencyProperty ViewProperty =
      DependencyProperty.Register(
      "View",
      typeof( MultiSurfaceViewBase ),
      typeof( DataGridControl ),
      new FrameworkPropertyMetadata( null ) );

    private readonly DataGridContext m_currentContext;
    private readonly CustomItemContainerGenerator m_customItemContainerGenerator;

    static DataGridControl()
    {
      DefaultStyleKeyProperty.OverrideMetadata( typeof( DataGridControl ), new FrameworkPropertyMetadata( typeof( DataGridControl ) ) );
    }

    public DataGridControl()
    {
      this.SetValue( ParentDataGridControlProperty, this );

      m_currentContext = new DataGridContext( this );
      m_customItemContainerGenerator = new CustomItemContainerGenerator( this );

      this.Items.CurrentChanged += this.OnItemsCurrentChanged;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public static DataGridControl GetParentDataGridControl( DependencyObject element )
    {
      return ( DataGridControl )element.GetValue( ParentDataGridControlProperty );
    }

    public MultiSurfaceViewBase View
    {
      get
      {
        return ( MultiSurfaceViewBase )GetValue( ViewProperty );
      }
      set
      {
        SetValue( ViewProperty, value );
      }
    }

    /// <summary>
    /// The current item of Items. A non-null item that Items doesn't hold is refused.
    /// </summary>
    public object CurrentItem
    {
      get
      {
        return this.Items.CurrentItem;
      }
      set
      {
        if( ( value != null ) && !this.Items.Contains( value ) )
          throw new DataGridException( "The item to make current is not one of the grid's items." );

        this.Items.MoveCurrentTo( value );
      }
    }

    internal DataGridContext CurrentContext
    {
      get
      {
        return m_currentContext;
      }
    }

    internal CustomItemContainerGenerator CustomItemContainerGenerator
    {
      get
      {
        return m_customItemContainerGenerator;
      }
    }

    /// <summary>
    /// Gives the container keyboard focus when forced to, or when the grid already holds it.
    /// </summary>
    internal void SetFocusHelper( UIElement container, object column, bool forceFocus, bool preserveEditorFocus )
    {
      if( forceFocus || this.IsKeyboardFocusWithin )
      {
        container.Focus();
      }
    }

    internal DependencyObject CreateContainer()
    {
      DependencyObject container = this.GetContainerForItemOverride();
      container.SetValue( ParentDataGridControlProperty, this );
      container.SetValue( UIElement.FocusableProperty, true );
      return container;
    }

    internal void PrepareContainer( DependencyObject container, object item )
    {
      this.PrepareContainerForItemOverride( container, item );
    }

    internal void ClearContainer( DependencyObject container, object item )
    {
      this.ClearContainerForItemOverride( container, item );
    }

    private void OnItemsCurrentChanged( object sender, EventArgs e )
    {
      PropertyChangedEventHandler handler = this.PropertyChanged;
      if( handler != null )
      {
        handler( this, new PropertyChangedEventArgs( "CurrentItem" ) );
      }
    }
  }
}
