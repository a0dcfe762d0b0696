/*
 * Lays out each visual in Visuals as a flat tile, spaced evenly around a vertical ring, and turns
 * the ring so the tile at the current position faces the viewer. Replacing or changing the Visuals
 * collection, or setting ElementWidth or ElementHeight through their CLR setters, goes through
 * RefreshModel. RefreshModel recomputes the angle step and ring radius, rebuilds every tile and
 * then animates. A SelectedIndex change shifts an unwrapped position by the same amount and turns
 * the ring over one second, and IsStopped reports when that time has passed. Stop finds the tile
 * nearest the viewer and moves SelectedIndex onto or beside it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace ControlCenter
{
    /// <summary>
    /// Tile 0 sits at the origin facing +Z, and the ring's centre lies behind it at z =
    /// -sideOffsetFromCentre.
    /// </summary>
    public class Carousel : ModelVisual3D
    {
        public static readonly DependencyProperty ElementWidthProperty =
            DependencyProperty.Register("ElementWidth", typeof(double), typeof(Carousel), new UIPropertyMetadata(2D));
        public double ElementWidth
        {
            get { return (double)GetValue(ElementWidthProperty); }
            // Only this CLR setter rebuilds the tiles, so a value set through the dependency
            // property alone does not refresh the model.
            set
            {
                SetValue(ElementWidthProperty, value);
                RefreshModel();
            }
        }

        public static readonly DependencyProperty ElementHeightProperty =
            DependencyProperty.Register("ElementHeight", typeof(double), typeof(Carousel), new UIPropertyMetadata(2D));
        public double ElementHeight
        {
            get { return (double)GetValue(ElementHeightProperty); }
            set
            {
                SetValue(ElementHeightProperty, value);
                RefreshModel();
            }
        }

        /// <summary>
        /// Turns the whole ring about the Y axis, and AnimateToPosition animates its Angle.
        /// </summary>
        private AxisAngleRotation3D rotation;
        /// <summary>
        /// Its CenterZ is animated to -sideOffsetFromCentre so the ring spins about its own centre
        /// rather than about tile 0.
        /// </summary>
        private RotateTransform3D rotationTransform;

        /// <summary>
        /// Unwrapped step count that can exceed the tile count or go negative. It starts at 0 like
        /// SelectedIndex and changes only by SelectedIndex deltas, so it stays equal to
        /// SelectedIndex.
        /// </summary>
        private int position = 0;
        /// <summary>
        /// -1 marks "not yet computed" for GenerateModel; the calculations themselves only return 0
        /// or positive values.
        /// </summary>
        private double angleAtCentre = -1;
        private double sideOffsetFromCentre = -1;
        /// <summary>
        /// Direction of the last SelectedIndex change, which Stop uses to decide which side of the
        /// front tile to settle on.
        /// </summary>
        private bool _increasingIndex;
        /// <summary>
        /// MinValue makes IsStopped true before any animation has run.
        /// </summary>
        private DateTime _stopTime = DateTime.MinValue;

        public static readonly DependencyProperty SelectedIndexProperty =
            DependencyProperty.Register("SelectedIndex", typeof(int), typeof(Carousel),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender, new PropertyChangedCallback(OnSelectedIndexChanged)));

        [Category("Behaviour")]
        [Browsable(true)]
        public int SelectedIndex
        {
            get { return (int)GetValue(SelectedIndexProperty); }
            set
            {
                SetValue(SelectedIndexProperty, value);
            }
        }

        public bool IsStopped
        {
            get
            {
                DateTime now = DateTime.Now;
                int compVal = DateTime.Compare(_stopTime, now);
                return (compVal < 0);
                
            }
        }

        

        /// <summary>
        /// The default collection instance is shared by every Carousel, so each one assigns its
        /// own in the constructor.
        /// </summary>
        public static readonly DependencyProperty VisualsProperty =
            DependencyProperty.Register("Visuals", typeof(ObservableCollection<Visual>), typeof(Carousel),
            new FrameworkPropertyMetadata(new ObservableCollection<Visual>(), FrameworkPropertyMetadataOptions.AffectsRender, new PropertyChangedCallback(OnVisualsChanged)));

        [Browsable(true)]
        [Category("Data")]
        public ObservableCollection<Visual> Visuals
        {
            get { return (ObservableCollection<Visual>)GetValue(VisualsProperty); }
            set { SetValue(VisualsProperty, value); }
        }

        public Carousel()
        {
            Transform3DGroup transform = new Transform3DGroup();

            rotation = new AxisAngleRotation3D(new Vector3D(0, 1, 0), 0);
            rotationTransform = new RotateTransform3D(rotation, 0, 0, 0);
            transform.Children.Add(rotationTransform);
            Transform = transform;

            // The handler has to exist before Visuals is assigned, because that assignment runs
            // OnVisualsChanged, which subscribes it.
            visualChangeHandler = new System.Collections.Specialized.NotifyCollectionChangedEventHandler(Visuals_CollectionChanged);
            Visuals = new ObservableCollection<Visual>();
        }

        public void Load(bool clear, IEnumerable<Visual> visuals)
        {
            // Detaching first lets the whole batch be added with a single rebuild instead of one
            // rebuild per item.
            Visuals.CollectionChanged -= visualChangeHandler;
            if (clear) Visuals.Clear();
            foreach (Visual visual in visuals) Visuals.Add(visual);
            RefreshModel();
            Visuals.CollectionChanged += visualChangeHandler;
        }

        private NotifyCollectionChangedEventHandler visualChangeHandler;

        void Visuals_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RefreshModel();
        }

        private void RefreshModel()
        {
            // Order matters: the side offset is derived from the angle, and the tiles and
            // animation use both.
            angleAtCentre = CalculateAngleAtCentre();
            sideOffsetFromCentre = CalculateSideOffset();
            GenerateModel();
            AnimateToPosition();
        }

        private void GenerateModel()
        {
            if (angleAtCentre == -1) angleAtCentre = CalculateAngleAtCentre();
            if (sideOffsetFromCentre == -1) sideOffsetFromCentre = CalculateSideOffset();
            double halfElementWidth = ElementWidth / 2;
            double halfElementHeight = ElementHeight / 2;
            // A Visual can have only one parent, so each old tile releases its visual before new
            // tiles host the same visuals.
            foreach (Viewport2DVisual3D child in Children) child.Visual = null;
            Children.Clear();
            int index = 0;
            foreach (Visual child in Visuals)
            {
                // the base geometry of the tile
                MeshGeometry3D mesh = new MeshGeometry3D();
                // A quad centred on the origin in the XY plane. Texture (0,1) maps to the
                // bottom-left corner so the visual appears upright, and the shared indices wind
                // both triangles counter-clockwise seen from +Z, matching the normals.
                mesh.Positions = new Point3DCollection(
                new Point3D[] {
                    new Point3D(-halfElementWidth, -halfElementHeight, 0),
                    new Point3D(halfElementWidth, -halfElementHeight, 0),
                    new Point3D(-halfElementWidth, halfElementHeight, 0),
                    new Point3D(halfElementWidth, halfElementHeight, 0)});
                mesh.TextureCoordinates = textureCoordinates;
                mesh.TriangleIndices = triangleIndices;
                mesh.Normals = normals;

                // rotates the tile around the centre of the carousel
                AxisAngleRotation3D r = new AxisAngleRotation3D(new Vector3D(0, 1, 0), angleAtCentre * index);
                // Turns tile i by angleAtCentre * i about the ring centre. With 4 visuals of width
                // 2 the step is 90 and the offset is 1, so tile 1 moves from (0,0,0) to x=1, z=-1
                // facing +X, and its edge meets tile 0's.
                RotateTransform3D t = new RotateTransform3D(r, new Point3D(0, 1, -sideOffsetFromCentre));

                // use the child visual as the 'material' of the tile
                DiffuseMaterial m = new DiffuseMaterial(Brushes.White);
                // Flags this material as the surface on which the Viewport2DVisual3D draws its
                // hosted Visual.
                Viewport2DVisual3D.SetIsVisualHostMaterial(m, true);

                Viewport2DVisual3D v = new Viewport2DVisual3D();
                v.Geometry = mesh;
                v.Material = m;
                v.Transform = t;
                v.Visual = child;
                Children.Add(v);
                index++;
            }
        }

        /// <summary>
        /// Returns the apothem of a regular polygon whose sides are ElementWidth long:
        /// (w/2)/tan(step/2). For 6 tiles of width 2 this is 1/tan(30°), about 1.732. For 2 tiles,
        /// tan(90°) is huge and the result is close to 0, so the tiles sit back to back.
        /// </summary>
        private double CalculateSideOffset()
        {
            if (angleAtCentre == 0) return 0;

            double halfAngleAtCentre = angleAtCentre / 2;
            double halfElementWidth = ElementWidth / 2;

            return (halfElementWidth / Math.Tan(ToRadians(halfAngleAtCentre)));
        }

        private double ToRadians(double angle)
        {
            return angle * RadianMultiplier;
        }

        /// <summary>
        /// For example, 5 visuals give 72 degrees. Fewer than 2 give 0, which also makes the side
        /// offset 0.
        /// </summary>
        private double CalculateAngleAtCentre()
        {
            int elementCount = Visuals.Count;
            if (elementCount < 2) return 0;
            return 360 / Convert.ToDouble(elementCount);
        }

        private void AnimateToPosition()
        {
            // The angle is not wrapped. With 5 tiles, position 7 gives 504 degrees, the same
            // orientation as position 2, and a step from 4 to 5 turns a further 72 degrees forward
            // instead of 288 back.
            double angle = angleAtCentre * Convert.ToDouble(position);

            DoubleAnimation rotationAnimation = new DoubleAnimation();
            // The ring turns the opposite way from the tile offsets, which brings the tile at this
            // position to the front. No From is set, so the turn starts from the current angle.
            rotationAnimation.To = -angle;
            rotationAnimation.Duration = new Duration(new TimeSpan(0, 0, 0, 1));

            
            DoubleAnimation offsetAnimation = new DoubleAnimation();
            offsetAnimation.To = -sideOffsetFromCentre;
            offsetAnimation.Duration = new Duration(new TimeSpan(0, 0, 0, 0, 100));

            rotation.BeginAnimation(AxisAngleRotation3D.AngleProperty, rotationAnimation);
            rotationTransform.BeginAnimation(RotateTransform3D.CenterZProperty, offsetAnimation);
            // IsStopped becomes true once this time has passed. It must match the one-second
            // duration of rotationAnimation.
            _stopTime = DateTime.Now.AddSeconds(1);
        }

        private static readonly PointCollection textureCoordinates = new PointCollection(new Point[]
        {new Point(0, 1), new Point(1, 1), new Point(0, 0), new Point(1, 0)});

        private static readonly Int32Collection triangleIndices = new Int32Collection(new int[] { 0, 1, 2, 1, 3, 2 });

        private static readonly Vector3DCollection normals = new Vector3DCollection(
            new Vector3D[] { new Vector3D(0, 0, 1), new Vector3D(0, 0, 1), new Vector3D(0, 0, 1), new Vector3D(0, 0, 1) });

        private static readonly double RadianMultiplier = Math.PI / 180;


        private static void OnSelectedIndexChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            Carousel carousel = sender as Carousel;

            int currentIndex = (int)e.NewValue;
            int previousIndex = (int)e.OldValue;

            // The raw difference is added without wrapping. A jump from 0 to 4 with 5 tiles turns
            // 288 degrees forward rather than 72 back.
            carousel.position = carousel.position + currentIndex - previousIndex;
            carousel.AnimateToPosition();
            // Like position, the direction follows the unwrapped step.
            carousel._increasingIndex = currentIndex > previousIndex;
        }

        private static void OnVisualsChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            Carousel carousel = sender as Carousel;

            // cleanup
            ObservableCollection<Visual> oldViews = e.OldValue as ObservableCollection<Visual>;
            if (oldViews != null)
            {
                // The old collection stays as it is: GenerateModel releases its visuals from the
                // tiles before the new collection's tiles host them.
                oldViews.CollectionChanged -= carousel.visualChangeHandler;
            }

            // setup
            ObservableCollection<Visual> views = e.NewValue as ObservableCollection<Visual>;
            // The new collection's edits now trigger rebuilds, and the model is rebuilt at once
            // for its current contents.
            views.CollectionChanged += carousel.visualChangeHandler;
            carousel.RefreshModel();
        }
        public void Stop()
        {
            
            Viewport2DVisual3D frontVisual = null;
            
            double frontZ = Double.MinValue;
            foreach (Viewport2DVisual3D visual in Children )
            {
                // Only the Z of each tile's centre is compared after both the tile's and the
                // ring's rotation, and the tile whose centre has the largest Z is treated as the
                // one at the front.
                Rect3D bounds = visual.Geometry.Bounds;
                Point3D point = visual.Transform.Transform(bounds.Location + new Vector3D(bounds.SizeX / 2, bounds.SizeY / 2, bounds.SizeZ / 2));
                // The ring's transform is applied at its current angle, so a call made mid-turn
                // measures the tiles where they are at that moment.
                point = this.Transform.Transform(point);
                if (point.Z > frontZ)
                {
                    frontVisual = visual;
                    frontZ = point.Z;
                    
                }               
            }

            // Children were added in Visuals order, so this index is also the front visual's index
            // in Visuals.
            int frontindex = Children.IndexOf(frontVisual);
            int count = Children.Count;
            if (count == 0) return;
            // Integer division truncates toward zero, so negative indexes step down one lap. With
            // count 5, -3 / 5 is 0 and -3 % 5 is -3, so the lap becomes -1 and front tile 2 gives
            // -3.
            int selectedPane = SelectedIndex / count;
            if (SelectedIndex % count < 0) selectedPane--;
            int newSelectedIndex = selectedPane * count + frontindex;
            // Picks whichever of the candidate, the candidate plus count, or the candidate minus
            // count lies nearest the current index. With count 5, SelectedIndex 4 and front tile
            // 0, the candidate 0 becomes 5, so the ring keeps going forward.
            if (Math.Abs(newSelectedIndex - SelectedIndex) > Math.Abs(newSelectedIndex + count - SelectedIndex)) newSelectedIndex = newSelectedIndex + count;
            else if (Math.Abs(newSelectedIndex - SelectedIndex) > Math.Abs(newSelectedIndex - count - SelectedIndex)) newSelectedIndex = newSelectedIndex - count;
           


            if (SelectedIndex != newSelectedIndex)
            {
               // When the target lies ahead in the direction of travel it is pulled back by one.
               // Moving upward with SelectedIndex 2 and target 4 gives 3, and target 3 gives 2,
               // which changes nothing. The assignment below runs OnSelectedIndexChanged and
               // starts the turn.
               if ((_increasingIndex) && (newSelectedIndex > SelectedIndex)) newSelectedIndex = newSelectedIndex - 1;
               else if ((!_increasingIndex) && (newSelectedIndex < SelectedIndex)) newSelectedIndex = newSelectedIndex + 1;
                SelectedIndex = newSelectedIndex;
            }
        }  

        
    }
}
