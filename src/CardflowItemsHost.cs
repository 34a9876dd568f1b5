/*
 * Shows the grid's items as cards in a WPF 3D scene, with the current item's card in the middle,
 * the others turned to the left and right, and optional mirrored reflections below them. Each item
 * gets a Visual3DInfo that sits at the same index in a list. Each container is hosted on a
 * Viewport2DVisual3D plane. Scrolling or a current-item change moves the center index and resets
 * each card's animation start and target. A per-frame rendering handler then eases every card to
 * its target. A dispatcher timer realizes containers near the center one per tick and then
 * releases those outside that window. The host keeps the first visible index and the grid's
 * CurrentItem in step both ways, and a guard flag stops that sync from re-entering itself.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using Xceed.Wpf.DataGrid.Views.Surfaces;
using Xceed.Utils.Wpf.Media3D;

namespace Xceed.Wpf.DataGrid.Views
{
  public class CardflowItemsHost : DataGridItemsHost, ICustomVirtualizingPanel, IScrollInfo
  {
    /// <summary>
    /// An acceleration of 0 and a deceleration of 1 make the camera and fade-in animations slow
    /// down over their whole duration.
    /// </summary>
    private const double AnimationAccelerationRatio = 0d;
    private const double AnimationDecelerationRatio = 1d;

    /// <summary>
    /// Read by the FlipCenterCard command's CanExecute handler. When false, the command is disabled
    /// and the center card cannot flip.
    /// </summary>
    public static readonly DependencyProperty IsCardFlippingEnabledProperty =
      DependencyProperty.Register(
      "IsCardFlippingEnabled",
      typeof( bool ),
      typeof( CardflowItemsHost ),
      new UIPropertyMetadata( true ) );


    /// <summary>
    /// A change adds or removes every existing reflection visual in the viewport. The reflection
    /// objects themselves are kept so they can be shown again.
    /// </summary>
    public static readonly DependencyProperty ShowReflectionsProperty =
      DependencyProperty.Register(
      "ShowReflections",
      typeof( bool ),
      typeof( CardflowItemsHost ),
      new UIPropertyMetadata( true, HandleShowReflectionsPropertyChanged ) );

    /// <summary>
    /// Paints the back of every card and every empty reflection. A change drops the cached empty
    /// reflection model so the next request builds one with the new brush.
    /// </summary>
    public static readonly DependencyProperty EmptySurfaceBrushProperty =
      DependencyProperty.Register(
      "EmptySurfaceBrush",
      typeof( Brush ),
      typeof( CardflowItemsHost ),
      new FrameworkPropertyMetadata( Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsMeasure, HandleEmptySurfaceBrushPropertyChanged ) );

    /// <summary>
    /// The fraction of the panel's final height that becomes a card's side length in
    /// ArrangeOverride. Cards are square.
    /// </summary>
    public static readonly DependencyProperty CardHeightToViewportRatioProperty =
      DependencyProperty.Register(
      "CardHeightToViewportRatio",
      typeof( double ),
      typeof( CardflowItemsHost ),
      new FrameworkPropertyMetadata( 0.75d, FrameworkPropertyMetadataOptions.AffectsMeasure ) );

    /// <summary>
    /// How many cards on each side of the center get containers, so a window of 2 * SideCardsCount
    /// + 1 items is realized. Also the page size for paging. The validation callback rejects
    /// negative values.
    /// </summary>
    public static readonly DependencyProperty SideCardsCountProperty =
      DependencyProperty.Register(
      "SideCardsCount",
      typeof( int ),
      typeof( CardflowItemsHost ),
      new FrameworkPropertyMetadata( 12, FrameworkPropertyMetadataOptions.AffectsMeasure ),
      HandleSideCardsCountValidateValue );

    /// <summary>
    /// The X distance, in 3D units, from the center to the nearest side card on either side. Used
    /// by CalculateTargetLocation.
    /// </summary>
    public static readonly DependencyProperty SideCardsXOffsetProperty =
      DependencyProperty.Register(
      "SideCardsXOffset",
      typeof( double ),
      typeof( CardflowItemsHost ),
      new FrameworkPropertyMetadata( 0.75d, FrameworkPropertyMetadataOptions.AffectsMeasure ) );

    /// <summary>
    /// The extra X distance added for each further card beyond the nearest side card.
    /// </summary>
    public static readonly DependencyProperty SideCardsXSpacingProperty =
      DependencyProperty.Register(
      "SideCardsXSpacing",
      typeof( double ),
      typeof( CardflowItemsHost ),
      new FrameworkPropertyMetadata( 0.2d, FrameworkPropertyMetadataOptions.AffectsMeasure ) );

    /// <summary>
    /// The Z depth of the nearest side cards. The default of -1 places them behind the center card,
    /// which sits at Z = 0.
    /// </summary>
    public static readonly DependencyProperty SideCardsZOffsetProperty =
      DependencyProperty.Register(
      "SideCardsZOffset",
      typeof( double ),
      typeof( CardflowItemsHost ),
      new FrameworkPropertyMetadata( -1d, FrameworkPropertyMetadataOptions.AffectsMeasure ) );

    /// <summary>
    /// The extra depth change for each further side card. Left cards add it per step and right
    /// cards subtract it per step.
    /// </summary>
    public static readonly DependencyProperty SideCardsZSpacingProperty =
      DependencyProperty.Register(
      "SideCardsZSpacing",
      typeof( double ),
      typeof( CardflowItemsHost ),
      new FrameworkPropertyMetadata( 0d, FrameworkPropertyMetadataOptions.AffectsMeasure ) );

    public static readonly DependencyProperty SideCardsXAngleProperty =
      DependencyProperty.Register(
      "SideCardsXAngle",
      typeof( double ),
      typeof( CardflowItemsHost ),
      new FrameworkPropertyMetadata( 0d, FrameworkPropertyMetadataOptions.AffectsMeasure ) );

    /// <summary>
    /// The Y-axis turn of side cards. Left cards use this angle and right cards use its negative,
    /// so each side faces the center.
    /// </summary>
    public static readonly DependencyProperty SideCardsYAngleProperty =
      DependencyProperty.Register(
      "SideCardsYAngle",
      typeof( double ),
      typeof( CardflowItemsHost ),
      new FrameworkPropertyMetadata( 75d, FrameworkPropertyMetadataOptions.AffectsMeasure ) );

    public static readonly DependencyProperty CenterCardXAngleProperty =
      DependencyProperty.Register(
      "CenterCardXAngle",
      typeof( double ),
      typeof( CardflowItemsHost ),
      new FrameworkPropertyMetadata( 0d, FrameworkPropertyMetadataOptions.AffectsMeasure ) );

    public static readonly DependencyProperty CenterCardYAngleProperty =
      DependencyProperty.Register(
      "CenterCardYAngle",
      typeof( double ),
      typeof( CardflowItemsHost ),
      new FrameworkPropertyMetadata( 0d, FrameworkPropertyMetadataOptions.AffectsMeasure ) );

    /// <summary>
    /// The camera offsets are animated onto the camera's translation. They also feed the look
    /// direction when the LooksAtOrigin flags are set.
    /// </summary>
    public static readonly DependencyProperty CameraXOffsetProperty =
      DependencyProperty.Register(
      "CameraXOffset",
      typeof( double ),
      typeof( CardflowItemsHost ),
      new FrameworkPropertyMetadata( 0d, FrameworkPropertyMetadataOptions.AffectsMeasure ) );

    public static readonly DependencyProperty CameraYOffsetProperty =
      DependencyProperty.Register(
      "CameraYOffset",
      typeof( double ),
      typeof( CardflowItemsHost ),
      new FrameworkPropertyMetadata( 0d, FrameworkPropertyMetadataOptions.AffectsMeasure ) );

    public static readonly DependencyProperty CameraZOffsetProperty =
      DependencyProperty.Register(
      "CameraZOffset",
      typeof( double ),
      typeof( CardflowItemsHost ),
      new FrameworkPropertyMetadata( 0d, FrameworkPropertyMetadataOptions.AffectsMeasure ) );

    /// <summary>
    /// When true, the camera's look direction keeps its X component and aims toward the origin on
    /// that axis. When false, X is zeroed.
    /// </summary>
    public static readonly DependencyProperty CameraLooksAtOriginOnXProperty =
      DependencyProperty.Register(
      "CameraLooksAtOriginOnX",
      typeof( bool ),
      typeof( CardflowItemsHost ),
      new FrameworkPropertyMetadata( false, FrameworkPropertyMetadataOptions.AffectsMeasure ) );

    public static readonly DependencyProperty CameraLooksAtOriginOnYProperty =
      DependencyProperty.Register(
      "CameraLooksAtOriginOnY",
      typeof( bool ),
      typeof( CardflowItemsHost ),
      new FrameworkPropertyMetadata( false, FrameworkPropertyMetadataOptions.AffectsMeasure ) );

    /// <summary>
    /// Animated onto m_cameraRevolutionX, which turns the camera around the vertical (Y) axis after
    /// the camera's translation.
    /// </summary>
    public static readonly DependencyProperty CameraRevolutionXAngleProperty =
      DependencyProperty.Register(
      "CameraRevolutionXAngle",
      typeof( double ),
      typeof( CardflowItemsHost ),
      new FrameworkPropertyMetadata( 0d, FrameworkPropertyMetadataOptions.AffectsMeasure ) );

    public static readonly DependencyProperty CameraRevolutionYAngleProperty =
      DependencyProperty.Register(
      "CameraRevolutionYAngle",
      typeof( double ),
      typeof( CardflowItemsHost ),
      new FrameworkPropertyMetadata( 0d, FrameworkPropertyMetadataOptions.AffectsMeasure ) );

    /// <summary>
    /// In degrees. Also used to work out how far back the camera must sit so the panel width fits
    /// in view.
    /// </summary>
    public static readonly DependencyProperty FieldOfViewProperty =
      DependencyProperty.Register(
      "FieldOfView",
      typeof( double ),
      typeof( CardflowItemsHost ),
      new FrameworkPropertyMetadata( 45d, FrameworkPropertyMetadataOptions.AffectsMeasure ) );

    /// <summary>
    /// The single visual child of this panel. Containers reach the screen only through the
    /// Viewport2DVisual3D planes inside it.
    /// </summary>
    private readonly Viewport3D m_viewport3D = new Viewport3D();
    private readonly PerspectiveCamera m_camera = new PerspectiveCamera();
    /// <summary>
    /// Rotates around the Y axis. Because it follows the translation in the camera's transform
    /// group, it orbits the offset camera around the world origin.
    /// </summary>
    private readonly AxisAngleRotation3D m_cameraRevolutionX = new AxisAngleRotation3D( new Vector3D( 0, 1, 0 ), 0 );
    /// <summary>
    /// Rotates around the X axis and is applied after m_cameraRevolutionX.
    /// </summary>
    private readonly AxisAngleRotation3D m_cameraRevolutionY = new AxisAngleRotation3D( new Vector3D( 1, 0, 0 ), 0 );
    private readonly TranslateTransform3D m_cameraTranslation = new TranslateTransform3D();
    /// <summary>
    /// Holds one entry per item, at the same index as the item in the generator. Inserts, removals
    /// and count syncs keep that alignment.
    /// </summary>
    private readonly List<Visual3DInfo> m_visual3DInfos = new List<Visual3DInfo>();
    /// <summary>
    /// Holds the containers touched by the current generation window. CleanupContainers releases
    /// any child that is not in this list.
    /// </summary>
    private readonly List<UIElement> m_visibleContainers = new List<UIElement>();


    /// <summary>
    /// Kept so Unloaded can unsubscribe from the same grid that Loaded subscribed to.
    /// </summary>
    private DataGridControl m_listenedDataGridControl = null;

    /// <summary>
    /// Shared by the card moves, the camera animations and the container fade-in. The frame handler
    /// also uses it as its total time.
    /// </summary>
    private static readonly Duration AnimationDuration = new Duration( TimeSpan.FromMilliseconds( 1000 ) );
    /// <summary>
    /// The first delay before generation runs after a scroll. ActivateRenderingHandler restarts
    /// this delay each time it is called, so rapid scrolling postpones generation until input
    /// pauses.
    /// </summary>
    private static readonly TimeSpan AfterScrollChangedInterval = TimeSpan.FromMilliseconds( 250 );
    /// <summary>
    /// The interval between ticks once generation or cleanup has started, so that one container is
    /// handled about every 50 ms.
    /// </summary>
    private static readonly TimeSpan GeneratorAndCleanupInterval = TimeSpan.FromMilliseconds( 50 );

    // IScrollInfo Interface
    private ScrollViewer m_scrollOwner;
    private bool m_canHorizontallyScroll;
    private bool m_canVerticallyScroll;

    // Virtualization Info
    private double m_verticalOffset;
    /// <summary>
    /// The index of the center card's item. It is also the horizontal scroll offset.
    /// </summary>
    private int m_firstVisibleIndex = 0;

    // Rendering Info
    private Size m_containerSize;

    // Flipping the central card
    private bool m_isFlipping = false;
    /// <summary>
    /// Reset to false whenever the center index changes, so a newly centered card always shows its
    /// front.
    /// </summary>
    private bool m_isCenterCardFlipped = false;

    // Animation flags
    private readonly EventHandler m_renderingHandler;
    private bool m_renderingHandlerActive = false;

    // Recording of the animation's start time.
    private DateTime m_animationStartTime;

    // Indicates whether the scroll changed is coming from this host.
    private bool m_updatingFirstVisibleIndex = false;

    // Updates container surfaces verifying their visibility after scrolling
    // or when the current item changes.
    private DispatcherTimer m_generatorTimer;

    // Single instance of the model that is used for every empty reflection.
    private Model3D m_emptyReflectionModel = null;

    /// <summary>
    /// A theme created on first use and shared by all hosts when the view has no MultiSurfaceTheme
    /// of its own.
    /// </summary>
    private static MultiSurfaceTheme DefaultTheme = null;

    /// <summary>
    /// Starts at -1 so the first generation pass always clears m_visibleContainers.
    /// </summary>
    int m_lastFirstVisibleIndex = -1;

    public CardflowItemsHost()
      : base()
    {
      // Handles the FlipCenterCard command routed to this panel.
      this.CommandBindings.Add( new CommandBinding(
        CardflowView3D.FlipCenterCard,
        HandleFlipCenterCardExecute,
        HandleFlipCenterCardCanExecute ) );

      m_renderingHandler = new EventHandler( this.CompositionTarget_Rendering );
      // This DispatcherTimer overload starts the timer at once, so it is stopped right away. Only
      // ActivateRenderingHandler starts it.
      m_generatorTimer = new DispatcherTimer(
        AfterScrollChangedInterval,
        DispatcherPriority.Background,
        this.GeneratorTimerTick,
        this.Dispatcher );
      m_generatorTimer.Stop();

      this.Loaded += this.CardflowItemsHost_Loaded;
      this.Unloaded += this.CardflowItemsHost_Unloaded;

      this.LoadViewport3D();
    }

    /// <summary>
    /// Subscribes to the grid so that outside changes to CurrentItem re-center the cards.
    /// </summary>
    private void CardflowItemsHost_Loaded( object sender, RoutedEventArgs e )
    {
      // Save the listened datagridcontrol, because the ParentDataGridControl
      // may be null when the items host is unloaded.
      m_listenedDataGridControl = this.ParentDataGridControl;
      // Start listening the current item to ensure that we set the first visible index when
      // the collection view's or underlying data source's current item changes.
      m_listenedDataGridControl.PropertyChanged += this.OnParentDataGridControlPropertyChanged;

      // Lets the generator reuse released containers for the items that come into the window next.
      this.CustomItemContainerGenerator.IsRecyclingEnabled = true;
    }

    /// <summary>
    /// Undoes Loaded and stops both the generator timer and the frame handler, so no per-frame work
    /// runs while the host is unloaded.
    /// </summary>
    private void CardflowItemsHost_Unloaded( object sender, RoutedEventArgs e )
    {
      if( m_listenedDataGridControl != null )
      {
        m_listenedDataGridControl.PropertyChanged -= this.OnParentDataGridControlPropertyChanged;
        m_listenedDataGridControl = null;
      }

      m_generatorTimer.Stop();
      this.DeactivateRenderingHandler();
    }

    public bool IsCardFlippingEnabled
    {
      get
      {
        return ( bool )GetValue( IsCardFlippingEnabledProperty );
      }
      set
      {
        SetValue( IsCardFlippingEnabledProperty, value );
      }
    }

    public bool ShowReflections
    {
      get
      {
        return ( bool )GetValue( ShowReflectionsProperty );
      }
      set
      {
        SetValue( ShowReflectionsProperty, value );
      }
    }

    private static void HandleShowReflectionsPropertyChanged( object sender, DependencyPropertyChangedEventArgs e )
    {
      CardflowItemsHost host = ( CardflowItemsHost )sender;
      host.ShowOrHideReflections();
    }

    /// <summary>
    /// The reflection visuals stay attached to their Visual3DInfo entries either way. Only their
    /// membership in the viewport changes. The Contains check keeps a reflection from being added
    /// twice.
    /// </summary>
    private void ShowOrHideReflections()
    {
      bool showReflections = this.ShowReflections;
      foreach( Visual3DInfo visual3DInfo in m_visual3DInfos )
      {
        Visual3D visual3D = visual3DInfo.ReflectionVisual3D;
        if( visual3D != null )
        {
          if( showReflections )
          {
            if( !m_viewport3D.Children.Contains( visual3D ) )
            {
              m_viewport3D.Children.Add( visual3D );
            }
          }
          else
          {
            m_viewport3D.Children.Remove( visual3D );
          }
        }
      }
    }

    public Brush EmptySurfaceBrush
    {
      get
      {
        return ( Brush )GetValue( EmptySurfaceBrushProperty );
      }
      set
      {
        SetValue( EmptySurfaceBrushProperty, value );
      }
    }

    /// <summary>
    /// Only the empty reflection cache is dropped. Back materials already built by GenerateVisual3D
    /// keep the brush they were given when created.
    /// </summary>
    private static void HandleEmptySurfaceBrushPropertyChanged( object sender, DependencyPropertyChangedEventArgs e )
    {
      CardflowItemsHost host = ( CardflowItemsHost )sender;
      host.m_emptyReflectionModel = null;
    }

    public double CardHeightToViewportRatio
    {
      get
      {
        return ( double )GetValue( CardHeightToViewportRatioProperty );
      }
      set
      {
        SetValue( CardHeightToViewportRatioProperty, value );
      }
    }

    public int SideCardsCount
    {
      get
      {
        return ( int )GetValue( SideCardsCountProperty );
      }
      set
      {
        SetValue( SideCardsCountProperty, value );
      }
    }

    /// <summary>
    /// Zero is allowed, and then only the center card is realized.
    /// </summary>
    private static bool HandleSideCardsCountValidateValue( object value )
    {
      int sideCardsCount = ( int )value;
      return ( sideCardsCount >= 0 );
    }

    public double SideCardsXOffset
    {
      get
      {
        return ( double )GetValue( SideCardsXOffsetProperty );
      }
      set
      {
        SetValue( SideCardsXOffsetProperty, value );
      }
    }

    public double SideCardsXSpacing
    {
      get
      {
        return ( double )GetValue( SideCardsXSpacingProperty );
      }
      set
      {
        SetValue( SideCardsXSpacingProperty, value );
      }
    }

    public double SideCardsZOffset
    {
      get
      {
        return ( double )GetValue( SideCardsZOffsetProperty );
      }
      set
      {
        SetValue( SideCardsZOffsetProperty, value );
      }
    }

    public double SideCardsZSpacing
    {
      get
      {
        return ( double )GetValue( SideCardsZSpacingProperty );
      }
      set
      {
        SetValue( SideCardsZSpacingProperty, value );
      }
    }

    public double SideCardsXAngle
    {
      get
      {
        return ( double )GetValue( SideCardsXAngleProperty );
      }
      set
      {
        SetValue( SideCardsXAngleProperty, value );
      }
    }

    public double SideCardsYAngle
    {
      get
      {
        return ( double )GetValue( SideCardsYAngleProperty );
      }
      set
      {
        SetValue( SideCardsYAngleProperty, value );
      }
    }

    public double CenterCardXAngle
    {
      get
      {
        return ( double )GetValue( CenterCardXAngleProperty );
      }
      set
      {
        SetValue( CenterCardXAngleProperty, value );
      }
    }

    public double CenterCardYAngle
    {
      get
      {
        return ( double )GetValue( CenterCardYAngleProperty );
      }
      set
      {
        SetValue( CenterCardYAngleProperty, value );
      }
    }

    public double CameraXOffset
    {
      get
      {
        return ( double )GetValue( CameraXOffsetProperty );
      }
      set
      {
        SetValue( CameraXOffsetProperty, value );
      }
    }

    public double CameraYOffset
    {
      get
      {
        return ( double )GetValue( CameraYOffsetProperty );
      }
      set
      {
        SetValue( CameraYOffsetProperty, value );
      }
    }

    public double CameraZOffset
    {
      get
      {
        return ( double )GetValue( CameraZOffsetProperty );
      }
      set
      {
        SetValue( CameraZOffsetProperty, value );
      }
    }

    public bool CameraLooksAtOriginOnX
    {
      get
      {
        return ( bool )GetValue( CameraLooksAtOriginOnXProperty );
      }
      set
      {
        SetValue( CameraLooksAtOriginOnXProperty, value );
      }
    }

    public bool CameraLooksAtOriginOnY
    {
      get
      {
        return ( bool )GetValue( CameraLooksAtOriginOnYProperty );
      }
      set
      {
        SetValue( CameraLooksAtOriginOnYProperty, value );
      }
    }

    public double CameraRevolutionXAngle
    {
      get
      {
        return ( double )GetValue( CameraRevolutionXAngleProperty );
      }
      set
      {
        SetValue( CameraRevolutionXAngleProperty, value );
      }
    }

    public double CameraRevolutionYAngle
    {
      get
      {
        return ( double )GetValue( CameraRevolutionYAngleProperty );
      }
      set
      {
        SetValue( CameraRevolutionYAngleProperty, value );
      }
    }

    public double FieldOfView
    {
      get
      {
        return ( double )GetValue( FieldOfViewProperty );
      }
      set
      {
        SetValue( FieldOfViewProperty, value );
      }
    }

    /// <summary>
    /// Only the Viewport3D is a visual child. Containers are hosted by 3D planes and added only as
    /// logical children.
    /// </summary>
    protected override int VisualChildrenCount
    {
      get
      {
        return 1;
      }
    }

    protected override Visual GetVisualChild( int index )
    {
      if( index != 0 )
      {
        throw new ArgumentOutOfRangeException( "index", index, "The CardViewItemsHost can only have one visual child." );
      }
      return m_viewport3D;
    }

    /// <summary>
    /// Measures the viewport and brings the per-item 3D entries to the item count. It then
    /// refreshes the scroll bar and re-targets the cards, which also schedules container
    /// generation. The panel takes all the space it is offered.
    /// </summary>
    protected override Size MeasureOverride( Size availableSize )
    {
      // The card size and camera distance come from the panel's finite size, so an unbounded width
      // or height is refused.
      if( double.IsInfinity( availableSize.Width ) || double.IsInfinity( availableSize.Height ) )
      {
        throw new NotSupportedException( "The Cardflow 3D view can only be used in a size-constrained container."
            + " For example, placing the grid in a StackPanel or in a Grid.Row with its height set to"
            + " 'Auto' will cause this exception to be thrown. Ideally, the grid should always be given"
            + " a fixed height when using the Cardflow 3D view." );
      }

      // Constrain the size of the 3d viewport.
      m_viewport3D.Measure( availableSize );

      this.GenerateVisual3DInfos();

      this.InvalidateScrollInfo();

      this.ActivateRenderingHandler();

      return availableSize;
    }

    /// <summary>
    /// Example: a height of 400 with the default ratio of 0.75 gives 300 x 300 cards. The floor of
    /// 1 keeps later divisions by the card width from using zero.
    /// </summary>
    private void CalculateContainerSize( Size availableSize )
    {
      double cardSize = Math.Max( availableSize.Height * this.CardHeightToViewportRatio, 1.0d );
      m_containerSize = new Size( cardSize, cardSize );
    }

    /// <summary>
    /// Container size has to be computed before the camera, because the camera distance divides by
    /// the card width. Children are resized afterwards with that same size.
    /// </summary>
    protected override Size ArrangeOverride( Size finalSize )
    {
      m_viewport3D.Arrange( new Rect( finalSize ) );

      this.CalculateContainerSize( finalSize );

      this.UpdateCameraPosition( finalSize );

      this.PerformLayout();

      return finalSize;
    }

    private void PerformLayout()
    {
      // Resize all the containers, since the width and the height set on each
      // container when it was generated are no longer valid.
      IList<UIElement> children = this.Children;
      for( int i = 0, count = children.Count; i < count; i++ )
      {
        this.SetContainerSize( children[ i ] );
      }
    }

    /// <summary>
    /// Elements that are not FrameworkElements are left at their own size.
    /// </summary>
    private void SetContainerSize( UIElement element )
    {
      FrameworkElement fe = element as FrameworkElement;
      if( fe != null )
      {
        fe.Width = m_containerSize.Width;
        fe.Height = m_containerSize.Height;
      }
    }

    /// <summary>
    /// A plain list rather than a visual collection, so adding containers to Children does not make
    /// them visual children of the panel.
    /// </summary>
    protected override IList<UIElement> CreateChildCollection()
    {
      return new List<UIElement>();
    }

    /// <summary>
    /// Creates one 3D entry per new item and inserts them at the item index, keeping
    /// m_visual3DInfos aligned with item indexes. Animation and generation pause until the next
    /// measure starts them again.
    /// </summary>
    protected override void OnItemsAdded( GeneratorPosition position, int index, int itemCount )
    {
      m_generatorTimer.Stop();
      this.DeactivateRenderingHandler();

      List<Visual3DInfo> visual3DInfos = new List<Visual3DInfo>( itemCount );

      for( int i = 0; i < itemCount; i++ )
      {
        Visual3DInfo info = this.GenerateVisual3D();
        visual3DInfos.Add( info );

        m_viewport3D.Children.Add( info.Visual3D );
        if( this.ShowReflections )
        {
          m_viewport3D.Children.Add( info.ReflectionVisual3D );
        }
      }

      m_visual3DInfos.InsertRange( index, visual3DInfos );

      this.InvalidateMeasure();
    }

    // If an Add is followed by a concomitant Remove or an explicit Move, 
    // both operations are surfaced as Move events.
    protected override void OnItemsMoved( GeneratorPosition position, int index, GeneratorPosition oldPosition, int oldIndex, int itemCount, int itemUICount, IList<DependencyObject> affectedContainers )
    {
      this.ResetVisual3DInfos();

      this.InvalidateMeasure();
    }

    protected override void OnItemsReplaced( GeneratorPosition position, int index, GeneratorPosition oldPosition, int oldIndex, int itemCount, int itemUICount, IList<DependencyObject> affectedContainers )
    {
      this.ResetVisual3DInfos();

      this.InvalidateMeasure();
    }

    /// <summary>
    /// Detaches each removed item's container and reflection, takes its visuals out of the viewport
    /// and drops its entry.
    /// </summary>
    protected override void OnItemsRemoved( GeneratorPosition position, int index, GeneratorPosition oldPosition, int oldIndex, int itemCount, int itemUICount, IList<DependencyObject> affectedContainers )
    {
      m_generatorTimer.Stop();
      this.DeactivateRenderingHandler();

      // Remove 3D visuals in reverse order.
      for( int i = itemCount - 1; i >= 0; i-- )
      {
        int removedIndex = oldIndex + i;

        Visual3DInfo info = m_visual3DInfos[ removedIndex ];
        info.Container = null;
        info.ReflectionVisual3D.Content = this.GetEmptyReflectionModel();

        m_viewport3D.Children.Remove( info.Visual3D );
        m_viewport3D.Children.Remove( info.ReflectionVisual3D );

        m_visual3DInfos.RemoveAt( removedIndex );
      }

      this.InvalidateMeasure();
    }

    protected override void OnItemsReset()
    {
      this.ResetVisual3DInfos();

      this.InvalidateMeasure();
    }

    /// <summary>
    /// Containers leave Children only here. CleanupContainers hands them back to the generator and
    /// leaves this collection alone.
    /// </summary>
    protected override void OnContainersRemoved( IList<DependencyObject> removedContainers )
    {
      foreach( DependencyObject item in removedContainers )
      {
        UIElement container = item as UIElement;

        if( container != null )
        {
          base.Children.Remove( container );
        }
      }
    }

    /// <summary>
    /// Builds the fixed parts of the scene: an ambient light as the first child and a camera
    /// looking down -Z. The camera's transform chain is translation, then a turn around Y, then a
    /// turn around X. The later animations change those transform objects in place.
    /// </summary>
    private void LoadViewport3D()
    {
      m_viewport3D.ClipToBounds = false;
      m_viewport3D.SetValue( RenderOptions.EdgeModeProperty, EdgeMode.Aliased );

      ModelVisual3D modelVisual = new ModelVisual3D();
      modelVisual.Content = new AmbientLight();
      m_viewport3D.Children.Add( modelVisual );

      Transform3DGroup transforms = new Transform3DGroup();
      transforms.Children.Add( m_cameraTranslation );
      transforms.Children.Add( new RotateTransform3D( m_cameraRevolutionX ) );
      transforms.Children.Add( new RotateTransform3D( m_cameraRevolutionY ) );

      m_camera.LookDirection = new Vector3D( 0, 0, -1 );
      m_camera.Transform = transforms;

      m_viewport3D.Camera = m_camera;
      this.AddVisualChild( m_viewport3D );
    }

    /// <summary>
    /// Places the camera on +Z at the distance where a half-width of (panel width / card width / 2)
    /// units fills half the field of view. Example: 800 / 300 / 2 = 1.333, and tan(22.5°) is about
    /// 0.414, so z is about 3.22. The camera offsets and revolutions are then animated from their
    /// current values.
    /// </summary>
    private void UpdateCameraPosition( Size finalSize )
    {
      double fieldOfView = this.FieldOfView;

      double width = finalSize.Width / m_containerSize.Width / 2.0d;
      double halfFieldOfView = fieldOfView / 2.0d;

      double valueInRadians = halfFieldOfView * Math.PI / 180.0d;
      double z = width / Math.Tan( valueInRadians );

      m_camera.FieldOfView = fieldOfView;
      m_camera.Position = new Point3D( 0, 0, z );

      // The vector from the offset camera position to the origin. Components turned off by the
      // LooksAtOrigin flags are zeroed, which leaves a straight -Z view by default.
      Vector3D cameraLookDirection = new Point3D( 0, 0, 0 )
          - new Point3D( this.CameraXOffset, this.CameraYOffset, this.CameraZOffset + z );

      if( !this.CameraLooksAtOriginOnX )
      {
        cameraLookDirection.X = 0;
      }
      if( !this.CameraLooksAtOriginOnY )
      {
        cameraLookDirection.Y = 0;
      }

      // Animate the camera.
      DoubleAnimation anim = new DoubleAnimation();

      anim.Duration = AnimationDuration;
      anim.AccelerationRatio = AnimationAccelerationRatio;
      anim.DecelerationRatio = AnimationDecelerationRatio;

      // Each animation is started only when its current value differs from the target, so an
      // arrange pass with nothing changed does not restart any camera animation.
      if( m_cameraTranslation.OffsetX != this.CameraXOffset )
      {
        anim.To = this.CameraXOffset;

        m_cameraTranslation.BeginAnimation( TranslateTransform3D.OffsetXProperty, anim );
      }

      if( m_cameraTranslation.OffsetY != this.CameraYOffset )
      {
        anim.To = this.CameraYOffset;

        m_cameraTranslation.BeginAnimation( TranslateTransform3D.OffsetYProperty, anim );
      }

      if( m_cameraTranslation.OffsetZ != this.CameraZOffset )
      {
        anim.To = this.CameraZOffset;

        m_cameraTranslation.BeginAnimation( TranslateTransform3D.OffsetZProperty, anim );
      }

      if( m_cameraRevolutionX.Angle != this.CameraRevolutionXAngle )
      {
        anim.To = this.CameraRevolutionXAngle;

        m_cameraRevolutionX.BeginAnimation( AxisAngleRotation3D.AngleProperty, anim );
      }

      if( m_cameraRevolutionY.Angle != this.CameraRevolutionYAngle )
      {
        anim.To = this.CameraRevolutionYAngle;

        m_cameraRevolutionY.BeginAnimation( AxisAngleRotation3D.AngleProperty, anim );
      }

      if( m_camera.LookDirection != cameraLookDirection )
      {
        Vector3DAnimation lookDirectionAnim = new Vector3DAnimation();
        lookDirectionAnim.Duration = AnimationDuration;
        lookDirectionAnim.AccelerationRatio = AnimationAccelerationRatio;
        lookDirectionAnim.DecelerationRatio = AnimationDecelerationRatio;
        lookDirectionAnim.To = cameraLookDirection;

        m_camera.BeginAnimation( PerspectiveCamera.LookDirectionProperty, lookDirectionAnim );
      }
    }

    /// <summary>
    /// The first tick comes 250 ms after activation and later ticks come every 50 ms. Cleanup runs
    /// only on ticks where nothing new was generated, and the timer stops once a tick has nothing
    /// to generate or release.
    /// </summary>
    private void GeneratorTimerTick( object sender, EventArgs e )
    {
      m_generatorTimer.Interval = CardflowItemsHost.GeneratorAndCleanupInterval;
      if( !this.GenerateContainers() && !this.CleanupContainers() )
      {
        m_generatorTimer.Stop();
      }
    }

    /// <summary>
    /// Walks the window of items around the center, assigns each one its side surface and size, and
    /// records it as visible. Returns true right after realizing one new container, so each tick
    /// realizes at most one.
    /// </summary>
    private bool GenerateContainers()
    {
      ICustomItemContainerGenerator generator = this.CustomItemContainerGenerator;

      // Example: SideCardsCount 12, center 25 and 30 items gives a start of 13 and a count of 25.
      // That would end at 38, so the count is cut to 17.
      int generateStart = Math.Max( 0, m_firstVisibleIndex - this.SideCardsCount );
      int generateCount = ( this.SideCardsCount * 2 ) + 1;
      if( generateStart + generateCount > generator.ItemCount )
      {
        generateCount = generator.ItemCount - generateStart;
      }

      // When the center has moved since the last pass, the visible set is rebuilt from scratch
      // during this walk.
      if( m_lastFirstVisibleIndex != m_firstVisibleIndex )
      {
        m_visibleContainers.Clear();
        m_lastFirstVisibleIndex = m_firstVisibleIndex;
      }

      if( ( generator != null ) && ( generateCount > 0 ) )
      {
        GeneratorPosition start = ( ( IItemContainerGenerator )generator ).GeneratorPositionFromIndex( generateStart );

        using( ( ( IItemContainerGenerator )generator ).StartAt( start, GeneratorDirection.Forward, true ) )
        {          
          for( int i = 0; i < generateCount; i++ )
          {
            int actualIndex = i + generateStart;
            int visibleIndex = actualIndex - m_firstVisibleIndex;

            Visual3DInfo info = m_visual3DInfos[ actualIndex ];

            bool newlyRealized;
            UIElement container = ( UIElement )( ( IItemContainerGenerator )generator ).GenerateNext( out newlyRealized );

            if( container == null )
              break;

            this.SetSurfaceConfigurationAccordingToVisibleIndex( container, visibleIndex );
            this.SetContainerSize( container );

            if( !m_visibleContainers.Contains( container ) )
            {
              m_visibleContainers.Add( container );

              // Left and center reflections are put at the front of the viewport's children and
              // right reflections at the end, which sets the order in which the reflections are
              // drawn.
              if( this.ShowReflections )
              {
                m_viewport3D.Children.Remove( info.ReflectionVisual3D );

                if( visibleIndex <= 0 )
                {
                  m_viewport3D.Children.Insert( 0, info.ReflectionVisual3D );
                }
                else
                {
                  m_viewport3D.Children.Add( info.ReflectionVisual3D );
                }
              }
            }

            bool containerChanged = ( info.Container != container );
            info.Container = container;
            
            // If the container changed, the reflection model has to be updated.
            if( containerChanged )
            {
              info.ReflectionVisual3D.Content =
                this.GetReflectionModel(
                  CardflowItemsHost.GetOptimizedVisualBrush( container ) );
            }

            // Preparation and adding to Children happen only for a newly realized container. A
            // reused container keeps the state it already has.
            if( newlyRealized )
            {
              ( ( IItemContainerGenerator )generator ).PrepareItemContainer( container );

              if( !base.Children.Contains( container ) )
              {
                base.Children.Add( container );
                this.AddLogicalChild( container );
              }

              // The container that is realized at the center receives focus through the grid.
              if( visibleIndex == 0 )
              {
                this.ParentDataGridControl.SetFocusHelper( container, null, false, true );
              }

              return true;
            }
          }
        }
      }

      return false;
    }

    /// <summary>
    /// Releases one realized child that is outside the visible set and returns true. Its 3D entry
    /// goes back to an empty reflection with no container.
    /// </summary>
    private bool CleanupContainers()
    {
      ICustomItemContainerGenerator generator = this.CustomItemContainerGenerator;

      // Release extra containers
      for( int i = 0; i < base.Children.Count; i++ )
      {
        UIElement container = base.Children[ i ];

        if( !m_visibleContainers.Contains( container ) )
        {
          int containerIndex = generator.GetRealizedIndexForContainer( container );

          if( containerIndex != -1 )
          {
            GeneratorPosition position = ( ( IItemContainerGenerator )generator ).GeneratorPositionFromIndex( containerIndex );
            // The item index is read before Remove, while the generator position still refers to
            // this container.
            int itemIndex = ( ( IItemContainerGenerator )generator ).IndexFromGeneratorPosition( position );

            ( ( IItemContainerGenerator )generator ).Remove( position, 1 );

            if( itemIndex != -1 )
            {
              Visual3DInfo info = m_visual3DInfos[ itemIndex ];

              info.Container = null;
              info.ReflectionVisual3D.Content = this.GetEmptyReflectionModel();
            }

            return true;
          }
        }
      }

      return false;
    }

    /// <summary>
    /// Runs on each measure and keeps one entry per item. A count change first clears every
    /// container and reflection, then adds entries at the end or removes them from the front.
    /// Example: going from 10 to 7 drops entries 0, 1 and 2.
    /// </summary>
    private void GenerateVisual3DInfos()
    {
      int newCount = this.CustomItemContainerGenerator.ItemCount;
      int currentCount = m_visual3DInfos.Count;

      if( currentCount != newCount )
      {
        this.ResetVisual3DInfos();

        if( newCount > currentCount )
        {
          for( int i = 0; i < newCount - currentCount; i++ )
          {
            Visual3DInfo info = this.GenerateVisual3D();

            m_visual3DInfos.Add( info );

            m_viewport3D.Children.Add( info.Visual3D );
            if( this.ShowReflections )
            {
              m_viewport3D.Children.Add( info.ReflectionVisual3D );
            }
          }
        }
        else
        {
          for( int i = 0; i < currentCount - newCount; i++ )
          {
            Visual3DInfo info = m_visual3DInfos[ 0 ];

            m_viewport3D.Children.Remove( info.Visual3D );
            m_viewport3D.Children.Remove( info.ReflectionVisual3D );

            m_visual3DInfos.RemoveAt( 0 );
          }
        }
      }
    }

    /// <summary>
    /// Stops the timer and the frame handler first, so no tick or frame uses entries while they are
    /// being detached.
    /// </summary>
    private void ResetVisual3DInfos()
    {
      m_generatorTimer.Stop();
      this.DeactivateRenderingHandler();

      // Reset info for existing positions.
      foreach( Visual3DInfo info in m_visual3DInfos )
      {
        info.Container = null;
        info.ReflectionVisual3D.Content = this.GetEmptyReflectionModel();
      }
    }

    /// <summary>
    /// Builds a card plane and its reflection. They share the same Y rotation, flip rotation and
    /// translation objects, so the reflection follows every turn, flip and move of its card. The
    /// reflection has its own X rotation, which AnimateVisual3D keeps at the negative of the
    /// card's, and it is shifted down by 1 unit.
    /// </summary>
    private Visual3DInfo GenerateVisual3D()
    {
      Viewport2DVisual3D visual3D = new Viewport2DVisual3D();
      ModelVisual3D reflectionVisual3D = new ModelVisual3D();

      Visual3DInfo info = new Visual3DInfo( this, visual3D, reflectionVisual3D );

      // The angles used as arguments in this method's body must be the angles of the
      // middle card, as we're currently generating (and configuring) every card in the 
      // collection, and not only those that are displayed when the initial view loads.
      #region 3D Transforms

      Transform3DGroup transforms = new Transform3DGroup();

      info.RotationX.Axis = new Vector3D( 1, 0, 0 );
      info.RotationX.Angle = 0;

      info.RotationY.Axis = new Vector3D( 0, 1, 0 );
      info.RotationY.Angle = 0;

      info.ReflectionRotationX.Axis = new Vector3D( 1, 0, 0 );
      info.ReflectionRotationX.Angle = 0;

      info.FlipRotation.Axis = new Vector3D( 0, 1, 0 );
      info.FlipRotation.Angle = 0;

      RotateTransform3D rotateTransformY = new RotateTransform3D( info.RotationY );
      RotateTransform3D rotateTransformFlip = new RotateTransform3D( info.FlipRotation );

      // The order matters: the card is tilted and turned about its own center first and only then
      // moved into place.
      transforms.Children.Add( new RotateTransform3D( info.RotationX ) );
      transforms.Children.Add( rotateTransformY );
      transforms.Children.Add( rotateTransformFlip );
      transforms.Children.Add( info.Translation );

      // Setup 2D viewport.
      visual3D.Geometry = Geometries.Plane;
      // The material group pairs a back layer painted with EmptySurfaceBrush with a front layer
      // marked as the visual host material. The container is rendered on the front layer.
      MaterialGroup material = new MaterialGroup();
      DiffuseMaterial backMaterial = new DiffuseMaterial( this.EmptySurfaceBrush );
      DiffuseMaterial frontMaterial = new DiffuseMaterial();
      Viewport2DVisual3D.SetIsVisualHostMaterial( frontMaterial, true );
      material.Children.Add( backMaterial );
      material.Children.Add( frontMaterial );
      visual3D.Material = material;
      visual3D.Transform = transforms;

      #endregion

      #region Reflection Transform

      // The reflection model is shown whether selected or not.
      // modelVisual must exist even if ShowReflections is false, 
      // because we add and remove items at runtime.
      reflectionVisual3D.Content = this.GetEmptyReflectionModel();

      Transform3DGroup refTransformGroup = new Transform3DGroup();
      refTransformGroup.Children.Add( new RotateTransform3D( info.ReflectionRotationX ) );
      refTransformGroup.Children.Add( rotateTransformY );
      refTransformGroup.Children.Add( rotateTransformFlip );
      refTransformGroup.Children.Add( info.Translation );
      refTransformGroup.Children.Add( new TranslateTransform3D( 0, -1, 0 ) );
      reflectionVisual3D.Transform = refTransformGroup;

      #endregion

      return info;
    }

    /// <summary>
    /// Builds the empty reflection once, freezes it when possible, and shares it among every
    /// reflection that has no container.
    /// </summary>
    private Model3D GetEmptyReflectionModel()
    {
      if( m_emptyReflectionModel == null )
      {
        m_emptyReflectionModel = this.GetReflectionModel( this.EmptySurfaceBrush );
        if( m_emptyReflectionModel.CanFreeze )
          m_emptyReflectionModel.Freeze();
      }

      return m_emptyReflectionModel;
    }

    /// <summary>
    /// Wraps the brush in a 1 x 1 border whose opacity mask runs from about half opacity (alpha 127
    /// of 255) at the bottom to fully transparent at 90% of the height. The result is flipped
    /// vertically, so after the flip the most opaque part sits at the top, next to the card's
    /// bottom edge.
    /// </summary>
    private Model3D GetReflectionModel( Brush brush )
    {
      Border template = new Border();
      template.Width = 1;
      template.Height = 1;
      template.Background = brush;

      LinearGradientBrush opacityBrush = new LinearGradientBrush();
      opacityBrush.StartPoint = new Point( 0.5, 1.0 );
      opacityBrush.EndPoint = new Point( 0.5, 0.0 );
      opacityBrush.GradientStops.Add( new GradientStop( Color.FromArgb( 127, 0, 0, 0 ), 0.00 ) );
      opacityBrush.GradientStops.Add( new GradientStop( Color.FromArgb( 0, 0, 0, 0 ), 0.90 ) );
      template.OpacityMask = opacityBrush;

      brush = GetOptimizedVisualBrush( template );
      brush.Transform = new ScaleTransform( 1, -1, 0.5, 0.5 );
      return new GeometryModel3D( Geometries.Plane, new DiffuseMaterial( brush ) );
    }

    /// <summary>
    /// Captures each card's current transform as its start and its slot relative to the center as
    /// its target. It then resets the shared start time, so cards caught in the middle of a move
    /// continue from where they are.
    /// </summary>
    private void InitializeAnimationParameters()
    {
      for( int i = 0, count = m_visual3DInfos.Count; i < count; i++ )
      {
        Visual3DInfo visual3DInfo = m_visual3DInfos[ i ];

        int visibleIndex = i - m_firstVisibleIndex;
        visual3DInfo.InitializeAnimationParameters( visibleIndex );
      }

      m_animationStartTime = DateTime.Now;
    }

    /// <summary>
    /// Runs every frame while active. Every card is driven from the same wall-clock elapsed time.
    /// When every card has reached its target, the handler unsubscribes itself.
    /// </summary>
    private void CompositionTarget_Rendering( object sender, EventArgs e )
    {
      // Using a timer-based approach often leads to frames being skipped so we'll update our
      // cards based on how long it's been since we looked.
      double elapsedTime = ( DateTime.Now - m_animationStartTime ).TotalMilliseconds;
      double totalTime = CardflowItemsHost.AnimationDuration.TimeSpan.TotalMilliseconds;

      bool isAnimating = false;

      for( int i = 0, count = m_visual3DInfos.Count; i < count; i++ )
      {
        Visual3DInfo info = m_visual3DInfos[ i ];

        if( this.AnimateVisual3D( info, elapsedTime, totalTime ) )
        {
          isAnimating = true;
        }
      }

      // Stop the animation
      if( !isAnimating )
      {
        this.DeactivateRenderingHandler();
      }
    }

    /// <summary>
    /// Before the duration ends, each value is interpolated and true is returned. Afterwards the
    /// values snap exactly to their targets and false is returned. The reflection's X angle always
    /// mirrors the card's X angle.
    /// </summary>
    private bool AnimateVisual3D( Visual3DInfo info, double elapsedTime, double totalTime )
    {
      if( elapsedTime < totalTime )
      {
        info.Translation.OffsetX = CardflowItemsHost.GetAnimationStep( info.TranslationAnimStart.X, info.TranslationAnimTarget.X, elapsedTime, totalTime );
        info.Translation.OffsetY = CardflowItemsHost.GetAnimationStep( info.TranslationAnimStart.Y, info.TranslationAnimTarget.Y, elapsedTime, totalTime );
        info.Translation.OffsetZ = CardflowItemsHost.GetAnimationStep( info.TranslationAnimStart.Z, info.TranslationAnimTarget.Z, elapsedTime, totalTime );

        info.RotationX.Angle = CardflowItemsHost.GetAnimationStep( info.RotationXAnimStart, info.RotationXAnimTarget, elapsedTime, totalTime );
        info.ReflectionRotationX.Angle = -info.RotationX.Angle;
        info.RotationY.Angle = CardflowItemsHost.GetAnimationStep( info.RotationYAnimStart, info.RotationYAnimTarget, elapsedTime, totalTime );

        return true;
      }

      info.Translation.OffsetX = info.TranslationAnimTarget.X;
      info.Translation.OffsetY = info.TranslationAnimTarget.Y;
      info.Translation.OffsetZ = info.TranslationAnimTarget.Z;

      info.RotationX.Angle = info.RotationXAnimTarget;
      info.ReflectionRotationX.Angle = -info.RotationX.Angle;
      info.RotationY.Angle = info.RotationYAnimTarget;

      return false;
    }

    /// <summary>
    /// An ease-out curve: the fraction covered is 1 - ((T - t) / T)^6. Example: with T = 1000 and t
    /// = 500, (0.5)^6 = 0.0156, so the value is already about 98.4% of the way to its target.
    /// </summary>
    private static double GetAnimationStep( double startPos, double finalPos, double elapsedTime, double totalTime )
    {
      if( elapsedTime == 0 )
      {
        return startPos;
      }

      return startPos + ( 1 - Math.Pow( totalTime - elapsedTime, 6 ) / Math.Pow( totalTime, 6 ) ) * ( finalPos - startPos );
    }

    /// <summary>
    /// With the defaults, the card at index -2 lands at X = -0.75 + (-1 * 0.2) = -0.95, Z = -1,
    /// with a Y angle of 75. The card at index 3 lands at X = 0.75 + (2 * 0.2) = 1.15, Z = -1, with
    /// a Y angle of -75. The center card stays at the origin with the center angles.
    /// </summary>
    private void CalculateTargetLocation( int visibleIndex, out Point3D location, out double angleX, out double angleY )
    {
      location = new Point3D();

      if( visibleIndex < 0 )
      {
        location.X = -this.SideCardsXOffset + ( visibleIndex + 1 ) * this.SideCardsXSpacing;
        location.Z = this.SideCardsZOffset + ( visibleIndex + 1 ) * this.SideCardsZSpacing;

        angleX = this.SideCardsXAngle;
        angleY = this.SideCardsYAngle;
      }
      else if( visibleIndex > 0 )
      {
        location.X = this.SideCardsXOffset + ( visibleIndex - 1 ) * this.SideCardsXSpacing;
        location.Z = this.SideCardsZOffset - ( visibleIndex - 1 ) * this.SideCardsZSpacing;

        angleX = this.SideCardsXAngle;
        angleY = -this.SideCardsYAngle;
      }
      else
      {
        angleX = this.CenterCardXAngle;
        angleY = this.CenterCardYAngle;

        location.Z = 0;
      }
    }

    private void HandleFlipCenterCardCanExecute( object sender, CanExecuteRoutedEventArgs e )
    {
      e.CanExecute = this.IsCardFlippingEnabled;
    }

    /// <summary>
    /// Turns the center card edge-on over 500 ms while speeding up. At that point it swaps the
    /// card's surface and turns it back to 0 over 500 ms while slowing down. Because
    /// FillBehavior.Stop releases the angle afterwards, the flip rotation returns to its base value
    /// of 0. The card turns toward +90 when showing the front and toward -90 when showing the back.
    /// </summary>
    private void HandleFlipCenterCardExecute( object sender, ExecutedRoutedEventArgs e )
    {
      // m_isFlipping blocks a second flip until the return animation has completed.
      if( m_isFlipping )
        return;

      if( m_firstVisibleIndex >= m_visual3DInfos.Count )
        return;

      Visual3DInfo visual3DInfo = m_visual3DInfos[ m_firstVisibleIndex ];
      UIElement element = visual3DInfo.Container;
      if( element == null )
        return;

      AxisAngleRotation3D flipRotation3D = visual3DInfo.FlipRotation;

      DoubleAnimation flipOutAnim = new DoubleAnimation();
      DoubleAnimation flipBackAnim = new DoubleAnimation();

      flipOutAnim.Duration = TimeSpan.FromMilliseconds( 500 );
      flipOutAnim.To = m_isCenterCardFlipped ? -90 : 90;
      flipOutAnim.AccelerationRatio = 1;
      flipOutAnim.Completed += delegate( object _sender, EventArgs _e )
      {
        m_isCenterCardFlipped = !m_isCenterCardFlipped;
        this.SetSurfaceConfigurationAccordingToVisibleIndex( element, 0 );

        flipRotation3D.BeginAnimation( AxisAngleRotation3D.AngleProperty, flipBackAnim );
      };

      flipBackAnim.Duration = TimeSpan.FromMilliseconds( 500 );
      // This value is computed before the first animation toggles m_isCenterCardFlipped. The
      // return therefore starts from the same angle the first half ended on.
      flipBackAnim.From = m_isCenterCardFlipped ? -90 : 90;
      flipBackAnim.To = 0;
      flipBackAnim.DecelerationRatio = 1;
      flipBackAnim.FillBehavior = FillBehavior.Stop;
      flipBackAnim.Completed += delegate( object _sender, EventArgs _e )
      {
        m_isFlipping = false;
      };

      m_isFlipping = true;

      flipRotation3D.BeginAnimation( AxisAngleRotation3D.AngleProperty, flipOutAnim );
    }

    /// <summary>
    /// Side cards get the Left or Right configuration. The center card gets Back when flipped and
    /// the theme has one, and Center otherwise.
    /// </summary>
    private void SetSurfaceConfigurationAccordingToVisibleIndex( UIElement element, int visibleIndex )
    {
      if( element == null )
        return;

      if( visibleIndex < 0 )
      {
        MultiSurfaceViewBase.SetCoercedSurfaceConfiguration( element, CardflowItemsHost.GetSurfaceConfiguration( element, CardflowView3DSurfaces.Left ) );
      }
      else if( visibleIndex > 0 )
      {
        MultiSurfaceViewBase.SetCoercedSurfaceConfiguration( element, CardflowItemsHost.GetSurfaceConfiguration( element, CardflowView3DSurfaces.Right ) );
      }
      else
      {
        if( m_isCenterCardFlipped )
        {
          SurfaceConfiguration surfaceConfiguration = CardflowItemsHost.GetSurfaceConfiguration( element, CardflowView3DSurfaces.Back );
          if( surfaceConfiguration != null )
          {
            MultiSurfaceViewBase.SetCoercedSurfaceConfiguration( element, surfaceConfiguration );
          }
          else
          {
            MultiSurfaceViewBase.SetCoercedSurfaceConfiguration( element, CardflowItemsHost.GetSurfaceConfiguration( element, CardflowView3DSurfaces.Center ) );
          }
        }
        else
        {
          MultiSurfaceViewBase.SetCoercedSurfaceConfiguration( element, CardflowItemsHost.GetSurfaceConfiguration( element, CardflowView3DSurfaces.Center ) );
        }
      }
    }

    /// <summary>
    /// The new index is kept, and the cards re-targeted, only if the grid accepts the new current
    /// item.
    /// </summary>
    private void SetFirstVisibleIndex( int firstVisibleIndex )
    {
      if( m_firstVisibleIndex != firstVisibleIndex )
      {
        m_isCenterCardFlipped = false;

        if( this.UpdateParentDataGridControlCurrentItem( firstVisibleIndex ) )
        {
          m_firstVisibleIndex = firstVisibleIndex;
          this.ActivateRenderingHandler();
        }
      }
    }

    /// <summary>
    /// The flag makes OnParentDataGridControlPropertyChanged ignore the CurrentItem notification
    /// that this assignment raises. A DataGridException from the assignment is absorbed, and the
    /// method then returns false.
    /// </summary>
    private bool UpdateParentDataGridControlCurrentItem( int firstVisibleIndex )
    {
      m_updatingFirstVisibleIndex = true;

      CustomItemContainerGenerator generator = this.CustomItemContainerGenerator as CustomItemContainerGenerator;
      object item = generator.ItemFromIndex( firstVisibleIndex );

      bool result = false;

      try
      {
        base.ParentDataGridControl.CurrentItem = item;
        result = true;
      }
      catch( DataGridException )
      {
      }
      finally
      {
        m_updatingFirstVisibleIndex = false;
      }

      return result;
    }

    /// <summary>
    /// The cache hint lets the brush reuse its rendered bitmap. The bitmap is re-rendered only when
    /// the brush's scale falls below half or rises above double the cached size.
    /// </summary>
    private static VisualBrush GetOptimizedVisualBrush( Visual visual )
    {
      VisualBrush visualBrush = new VisualBrush( visual );
      visualBrush.TileMode = TileMode.None;
      RenderOptions.SetCachingHint( visualBrush, CachingHint.Cache );
      RenderOptions.SetCacheInvalidationThresholdMinimum( visualBrush, 0.5 );
      RenderOptions.SetCacheInvalidationThresholdMaximum( visualBrush, 2.0 );
      return visualBrush;
    }

    /// <summary>
    /// Returns null when the element has no parent grid or the grid has no view.
    /// The theme is asked for a configuration whose Surfaces flags contain every bit of the
    /// requested surface.
    /// </summary>
    private static SurfaceConfiguration GetSurfaceConfiguration( DependencyObject element, CardflowView3DSurfaces cardFlowView3DSurfaces )
    {
      SurfaceConfiguration surfaceConfiguration = null;

      DataGridControl dataGridControl = DataGridControl.GetParentDataGridControl( element );
      if( dataGridControl != null )
      {
        MultiSurfaceViewBase view = dataGridControl.View;

        if( view != null )
        {
          MultiSurfaceTheme theme = view.Theme;
          if( theme == null )
          {
            if( DefaultTheme == null )
            {
              DefaultTheme = new ElementalBlackTheme();
            }

            theme = DefaultTheme;
          }

          if( theme != null )
          {
            surfaceConfiguration = theme.GetSurfaceConfiguration(
              delegate( SurfaceConfiguration candidate )
              {
                return ( CardflowView3D.GetSurfaces( candidate ) & cardFlowView3DSurfaces )
                  == cardFlowView3DSurfaces;
              } );
          }
        }
      }

      return surfaceConfiguration;
    }

    #region Rendering Handler

    /// <summary>
    /// Each call re-targets the cards and subscribes to the frame event at most once. It also
    /// restarts the 250 ms generator delay.
    /// </summary>
    private void ActivateRenderingHandler()
    {
      this.InitializeAnimationParameters();

      if( m_renderingHandlerActive == false )
      {
        CompositionTarget.Rendering += m_renderingHandler;
        m_renderingHandlerActive = true;
      }

      m_generatorTimer.Stop();
      m_generatorTimer.Interval = CardflowItemsHost.AfterScrollChangedInterval;
      m_generatorTimer.Start();
    }

    private void DeactivateRenderingHandler()
    {
      if( m_renderingHandlerActive == true )
      {
        CompositionTarget.Rendering -= m_renderingHandler;
        m_renderingHandlerActive = false;
      }
    }

    #endregion

    #region Reused code from ItemsControl.cs

    /// <summary>
    /// Finds the visible container that contains the given element, or returns null.
    /// </summary>
    private DependencyObject GetTopLevelContainerHelper( DependencyObject container )
    {
      foreach( UIElement child in m_visibleContainers )
      {
        if( child.IsAncestorOf( container ) )
        {
          return child;
        }
      }

      return null;
    }

    #endregion

    #region ICustomVirtualizingPanel Members

    void ICustomVirtualizingPanel.BringIntoView( int index )
    {
      if( ( this.CustomItemContainerGenerator == null ) || ( this.ParentDataGridControl == null ) )
        return;

      this.ScrollToIndex( index );
    }

    #endregion

    #region IScrollInfo Members

    ScrollViewer IScrollInfo.ScrollOwner
    {
      get
      {
        return m_scrollOwner;
      }
      set
      {
        m_scrollOwner = value;
      }
    }

    bool IScrollInfo.CanHorizontallyScroll
    {
      get
      {
        return m_canHorizontallyScroll;
      }
      set
      {
        m_canHorizontallyScroll = value;
      }
    }

    bool IScrollInfo.CanVerticallyScroll
    {
      get
      {
        return m_canVerticallyScroll;
      }
      set
      {
        m_canVerticallyScroll = value;
      }
    }

    double IScrollInfo.ViewportHeight
    {
      get
      {
        return this.ActualHeight;
      }
    }

    /// <summary>
    /// A viewport width of 1 against an extent equal to the item count makes the horizontal scroll
    /// bar step one card at a time.
    /// </summary>
    double IScrollInfo.ViewportWidth
    {
      get
      {
        return 1;
      }
    }

    /// <summary>
    /// The extent equals the viewport, so there is never anything to scroll vertically.
    /// </summary>
    double IScrollInfo.ExtentHeight
    {
      get
      {
        return this.ActualHeight;
      }
    }

    double IScrollInfo.ExtentWidth
    {
      get
      {
        ICustomItemContainerGenerator generator = this.CustomItemContainerGenerator;
        return ( generator != null )
          ? generator.ItemCount
          : 0;
      }
    }

    double IScrollInfo.HorizontalOffset
    {
      get
      {
        return m_firstVisibleIndex;
      }
    }

    /// <summary>
    /// Infinite offsets map to the first or last item. Convert.ToInt32 rounds halves to the nearest
    /// even number, so 2.5 becomes 2 and 3.5 becomes 4.
    /// </summary>
    void IScrollInfo.SetHorizontalOffset( double offset )
    {
      // Set exact offset values.
      if( double.IsNegativeInfinity( offset ) )
      {
        offset = 0;
      }
      else if( double.IsPositiveInfinity( offset ) )
      {
        offset = this.CustomItemContainerGenerator.ItemCount - 1;
      }

      // rounding may produce not precise result
      this.ScrollToIndex( Convert.ToInt32( offset ) );
    }

    double IScrollInfo.VerticalOffset
    {
      get
      {
        return m_verticalOffset;
      }
    }

    /// <summary>
    /// The value is only stored. It does not move any card.
    /// </summary>
    void IScrollInfo.SetVerticalOffset( double offset )
    {
      m_verticalOffset = offset;
    }

    /// <summary>
    /// Finds the visible container holding the visual and centers its item. The rectangle is
    /// returned as is.
    /// </summary>
    Rect IScrollInfo.MakeVisible( Visual visual, Rect rectangle )
    {
      ICustomItemContainerGenerator generator = this.CustomItemContainerGenerator;

      DependencyObject container = visual;
      if( !m_visibleContainers.Contains( container as UIElement ) )
      {
        container = this.GetTopLevelContainerHelper( container );
      }

      if( container != null )
      {
        int index = generator.GetRealizedIndexForContainer( container );
        if( index != -1 )
        {
          this.ScrollToIndex( index );
        }
      }

      return rectangle;
    }

    void IScrollInfo.LineDown()
    {
      this.ScrollByOffset( 1 );
    }

    void IScrollInfo.LineUp()
    {
      this.ScrollByOffset( -1 );
    }

    void IScrollInfo.LineLeft()
    {
      this.ScrollByOffset( -1 );
    }

    void IScrollInfo.LineRight()
    {
      this.ScrollByOffset( 1 );
    }

    /// <summary>
    /// Paging moves by SideCardsCount cards, and by at least 1 when SideCardsCount is 0.
    /// </summary>
    void IScrollInfo.PageDown()
    {
      this.ScrollByOffset( Math.Max( this.SideCardsCount, 1 ) );
    }

    void IScrollInfo.PageUp()
    {
      this.ScrollByOffset( Math.Min( -this.SideCardsCount, -1 ) );
    }

    void IScrollInfo.PageLeft()
    {
      this.ScrollByOffset( Math.Min( -this.SideCardsCount, -1 ) );
    }

    void IScrollInfo.PageRight()
    {
      this.ScrollByOffset( Math.Max( this.SideCardsCount, 1 ) );
    }

    /// <summary>
    /// Each wheel notch moves as many cards as the system's wheel scroll line setting.
    /// </summary>
    void IScrollInfo.MouseWheelDown()
    {
      this.ScrollByOffset( SystemParameters.WheelScrollLines );
    }

    void IScrollInfo.MouseWheelUp()
    {
      this.ScrollByOffset( -SystemParameters.WheelScrollLines );
    }

    void IScrollInfo.MouseWheelLeft()
    {
      this.ScrollByOffset( -SystemParameters.WheelScrollLines );
    }

    void IScrollInfo.MouseWheelRight()
    {
      this.ScrollByOffset( SystemParameters.WheelScrollLines );
    }

    protected void InvalidateScrollInfo()
    {
      if( m_scrollOwner != null )
      {
        m_scrollOwner.InvalidateScrollInfo();
      }
    }

    protected void ScrollToIndex( int index )
    {
      int offset = index - m_firstVisibleIndex;

      this.ScrollByOffset( offset );
    }

    /// <summary>
    /// Clamps the target to the item range. Example: with 10 items and center 8, an offset of +5
    /// gives 9 and an offset of -20 gives 0.
    /// </summary>
    protected void ScrollByOffset( int offset )
    {
      int itemsCount = this.CustomItemContainerGenerator.ItemCount;

      // Do nothing if the itemssource is empty
      if( itemsCount == 0 )
      {
        return;
      }

      int firstVisibleIndex = m_firstVisibleIndex + offset;

      if( firstVisibleIndex < 0 )
      {
        firstVisibleIndex = 0;
      }

      if( firstVisibleIndex >= itemsCount )
      {
        firstVisibleIndex = itemsCount - 1;
      }

      // Set only if we've actually changed in order to prevent infinite
      // Measure/Arrange event loops.
      this.SetFirstVisibleIndex( firstVisibleIndex );
    }

    #endregion

    /// <summary>
    /// Re-centers on the grid's current item when it changes from outside this host. Items the
    /// generator does not know (index -1) are ignored.
    /// </summary>
    private void OnParentDataGridControlPropertyChanged( object sender, PropertyChangedEventArgs e )
    {
      if( m_updatingFirstVisibleIndex )
        return;

      DataGridControl dataGridControl = this.ParentDataGridControl;
      if( dataGridControl == null )
        return;

      if( e.PropertyName == "CurrentItem" )
      {
        CustomItemContainerGenerator generator = this.CustomItemContainerGenerator as CustomItemContainerGenerator;
        int index = generator.IndexFromItem( dataGridControl.CurrentContext.InternalCurrentItem );
        if( index != -1 )
        {
          this.SetFirstVisibleIndex( index );
        }
      }
    }

    #region Visual3DInfo Class

    /// <summary>
    /// Holds the per-item 3D state: the card plane, its reflection, the transform objects both of
    /// them use, and each card's animation start and target values.
    /// </summary>
    private class Visual3DInfo
    {
      Viewport2DVisual3D m_visual3D;
      ModelVisual3D m_reflectionVisual3D;
      CardflowItemsHost m_itemsHost;
      AxisAngleRotation3D m_rotationX = new AxisAngleRotation3D();
      AxisAngleRotation3D m_rotationY = new AxisAngleRotation3D();
      AxisAngleRotation3D m_reflectionRotationX = new AxisAngleRotation3D();
      AxisAngleRotation3D m_flipRotation = new AxisAngleRotation3D();
      TranslateTransform3D m_translation = new TranslateTransform3D();

      public Visual3DInfo( CardflowItemsHost itemsHost, Viewport2DVisual3D visual3D, ModelVisual3D reflectionVisual3D )
      {
        if( itemsHost == null )
          throw new ArgumentNullException( "itemsHost" );

        if( visual3D == null )
          throw new ArgumentNullException( "visual3D" );

        m_itemsHost = itemsHost;
        m_visual3D = visual3D;
        m_reflectionVisual3D = reflectionVisual3D;
      }

      public Visual3D Visual3D
      {
        get
        {
          return m_visual3D;
        }
      }

      public ModelVisual3D ReflectionVisual3D
      {
        get
        {
          return m_reflectionVisual3D;
        }
      }

      public AxisAngleRotation3D RotationX
      {
        get
        {
          return m_rotationX;
        }
      }

      public AxisAngleRotation3D RotationY
      {
        get
        {
          return m_rotationY;
        }
      }

      public AxisAngleRotation3D ReflectionRotationX
      {
        get
        {
          return m_reflectionRotationX;
        }
      }

      public AxisAngleRotation3D FlipRotation
      {
        get
        {
          return m_flipRotation;
        }
      }

      public TranslateTransform3D Translation
      {
        get
        {
          return m_translation;
        }
      }

      /// <summary>
      /// The container is read back from the plane's hosted visual, so the plane is the only place
      /// it is stored. A new container fades in from opacity 0 over the animation duration.
      /// Assigning the same one again is ignored.
      /// </summary>
      public UIElement Container
      {
        get
        {
          return m_visual3D.Visual as UIElement;
        }
        set
        {
          if( value == m_visual3D.Visual )
            return;

          if( value != null )
          {
            // Animate the new visual3d.
            DoubleAnimation anim = new DoubleAnimation();
            anim.Duration = CardflowItemsHost.AnimationDuration;
            anim.AccelerationRatio = CardflowItemsHost.AnimationAccelerationRatio;
            anim.DecelerationRatio = CardflowItemsHost.AnimationDecelerationRatio;
            anim.From = 0;

            value.BeginAnimation( UIElement.OpacityProperty, anim );
          }

          m_visual3D.Visual = value;
        }
      }

      public Point3D TranslationAnimStart
      {
        get;
        private set;
      }

      public double RotationXAnimStart
      {
        get;
        private set;
      }

      public double RotationYAnimStart
      {
        get;
        private set;
      }

      public Point3D TranslationAnimTarget
      {
        get;
        private set;
      }

      public double RotationXAnimTarget
      {
        get;
        private set;
      }

      public double RotationYAnimTarget
      {
        get;
        private set;
      }

      /// <summary>
      /// Called for every entry whenever the center changes or a measure runs.
      /// </summary>
      public void InitializeAnimationParameters( int visibleIndex )
      {
        Point3D translation;
        double rotationXAngle, rotationYAngle;
        m_itemsHost.CalculateTargetLocation( visibleIndex, out translation, out rotationXAngle, out rotationYAngle );

        this.TranslationAnimStart = new Point3D( m_translation.OffsetX, m_translation.OffsetY, m_translation.OffsetZ );
        this.RotationXAnimStart = m_rotationX.Angle;
        this.RotationYAnimStart = m_rotationY.Angle;

        this.TranslationAnimTarget = translation;
        this.RotationXAnimTarget = rotationXAngle;
        this.RotationYAnimTarget = rotationYAngle;
      }
    }

    #endregion
  }
}
