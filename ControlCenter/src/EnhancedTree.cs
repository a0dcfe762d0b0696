/*
 * A TreeView over an ObservableCollection of Stuff nodes that acts as its own drag source and drop
 * target through DragDropManager. While an item is dragged, the tree scrolls near its top and
 * bottom edges and expands collapsed items under the pointer. A drop hit-tests the item under the
 * pointer and classifies the position as above, inside or below it. It then works out the
 * destination collection and index under the rules for root items, nested folders and
 * folders-before-files. A DropStuffMovement handler may carry out the move itself; otherwise the
 * tree removes the node from its old collection and inserts it into the new one. Dragged nodes can
 * also carry HTML and plain text for drops outside the tree.
 */
using System;
using System.DirectoryServices;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ControlCenter.DragDrop;

namespace ControlCenter
{
    /// allows drag and drop of parts
    public class EnhancedTree : TreeView, IDragSourceAdvisor, IDropTargetAdvisor
    {
        #region Properties
        public delegate void DropStuffMovementEventHandler(object sender, DropStuffMovementEventArgs e);
        /// <summary>
        /// A handler sets MovementHandled to true to perform the move itself. Otherwise
        /// OnDropCompleted moves the node between the collections after the event returns.
        /// </summary>
        public class DropStuffMovementEventArgs
        {
            private Stuff _movedStuff;
            private Stuff _targetStuff;
            private int _targetIndex;
            private bool _movementHandled;

            public DropStuffMovementEventArgs(Stuff movedStuff, Stuff targetStuff, int targetIndex)
            {
                _movedStuff = movedStuff;
                _targetStuff = targetStuff;
                _targetIndex = targetIndex;
                _movementHandled = false;
            }

            public Stuff MovedStuff
            {
                get
                {
                    return _movedStuff;
                }
            }

            public Stuff TargetStuff
            {
                get
                {
                    return _targetStuff;
                }
            }

            public int TargetIndex
            {
                get
                {
                    return _targetIndex;
                }
            }

            public bool MovementHandled
            {
                get
                {
                    return _movementHandled;
                }
                set
                {
                    _movementHandled = value;
                }
            }
        }

        /// <summary>
        /// Each new collection is copied into ItemsSource by OnStuffChanged, so Stuff and
        /// ItemsSource refer to the same collection.
        /// </summary>
        public static DependencyProperty StuffProperty = DependencyProperty.Register("Stuff", typeof(ObservableCollection<Stuff>), typeof(EnhancedTree), new PropertyMetadata(null, new PropertyChangedCallback(OnStuffChanged)));
        public ObservableCollection<Stuff> Stuff
        {
            get
            {
                return (ObservableCollection<Stuff>)GetValue(StuffProperty);
            }
            set
            {
                SetValue(StuffProperty, value);
            }
        }

        /// <summary>
        /// When false, IsDraggable refuses nodes that have no parent, so top-level nodes stay in
        /// place.
        /// </summary>
        public static DependencyProperty CanDragAndDropRootProperty = DependencyProperty.Register("CanDragAndDropRoot", typeof(bool), typeof(EnhancedTree), new PropertyMetadata(false));
        public bool CanDragAndDropRoot
        {
            get
            {
                return (bool)GetValue(CanDragAndDropRootProperty);
            }
            set
            {
                SetValue(CanDragAndDropRootProperty, value);
            }
        }

        /// <summary>
        /// When false, a dropped folder is placed among the top-level folders instead of inside
        /// another folder. See the adjustment in OnDropCompleted.
        /// </summary>
        public static DependencyProperty CanDragAndDropNestedFoldersProperty = DependencyProperty.Register("CanDragAndDropNestedFolders", typeof(bool), typeof(EnhancedTree), new PropertyMetadata(false));
        public bool CanDragAndDropNestedFolders
        {
            get
            {
                return (bool)GetValue(CanDragAndDropNestedFoldersProperty);
            }
            set
            {
                SetValue(CanDragAndDropNestedFoldersProperty, value);
            }
        }

        /// <summary>
        /// When true, the children of the first top-level node are treated as the root collection
        /// for drops.
        /// </summary>
        public static DependencyProperty SingleRootFolderProperty = DependencyProperty.Register("SingleRootFolder", typeof(bool), typeof(EnhancedTree), new PropertyMetadata(false));
        public bool SingleRootFolder
        {
            get
            {
                return (bool)GetValue(SingleRootFolderProperty);
            }
            set
            {
                SetValue(SingleRootFolderProperty, value);
            }
        }
        #endregion

        /// <summary>
        /// One field backs both SourceUI and TargetUI, so whatever DragDropManager assigns as
        /// source also reads back as target, and the other way round.
        /// </summary>
        private UIElement _sourceAndTargetElt;

        /// <summary>
        /// The band, in pixels, at the top and bottom of the viewport that triggers auto-scrolling,
        /// and the distance scrolled for each drag-over event.
        /// </summary>
        private const double ScrollBorderHeight = 20;
        private const double ScrollingOffset = 3;

        /// <summary>
        /// Uses reflection to assign the inherited ItemsSource property.
        /// </summary>
        private static void OnStuffChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            EnhancedTree tree = (EnhancedTree)sender;
            tree.GetType().GetProperty("ItemsSource").SetValue(tree, e.NewValue, null);
        }

        static EnhancedTree()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(EnhancedTree), new FrameworkPropertyMetadata(typeof(EnhancedTree)));
        }

        /// <summary>
        /// The tree registers itself as both the drag-source advisor and the drop-target advisor,
        /// so drags that start in the tree can end in it.
        /// </summary>
        public EnhancedTree()
        {
            DragDropManager.SetDragSourceAdvisor(this, this);
            DragDropManager.SetDropTargetAdvisor(this, this);
        }

        #region Events

        public event DropStuffMovementEventHandler DropStuffMovement;
        protected void OnDropStuffMovement(DropStuffMovementEventArgs e)
        {
            if (DropStuffMovement != null)
                DropStuffMovement(this, e);
        }
        #endregion

        /// <summary>
        /// Builds a stack from the node up to its root, so popping yields root first. For C under B
        /// under A, the pops are A, B and C, and each level's container is looked up in its parent
        /// container's generator. The result is null if any level has no generated container yet,
        /// for example inside a collapsed branch.
        /// </summary>
        public TreeViewItem GetContainerFromStuff(Stuff stuff)
        {
            Stack<Stuff> st = new Stack<Stuff>();
            st.Push(stuff);
            for (Stuff inner = stuff.Parent; inner != null; inner = inner.Parent)
            {
                st.Push(inner);
            }

            ItemsControl outer = this;

            while (st.Count > 0 && outer != null)
            {
                Stuff s = st.Pop();
                outer = (ItemsControl)outer.ItemContainerGenerator.ContainerFromItem(s);
            }

            return outer as TreeViewItem;
        }

        private TreeViewItem GetNearestContainer(UIElement element)
        {
            // Walk up the element tree to the nearest tree view item.
            TreeViewItem container = element as TreeViewItem;
            while ((container == null) && (element != null))
            {
                element = VisualTreeHelper.GetParent(element) as UIElement;
                container = element as TreeViewItem;
            }
            return container;
        }

        #region IDragSourceAdvisor Members

        /// <summary>
        /// Set and read through the IDragSourceAdvisor interface and backed by the field shared
        /// with TargetUI.
        /// </summary>
        public UIElement SourceUI
        {
            get
            {
                return _sourceAndTargetElt;
            }
            set
            {
                _sourceAndTargetElt = value;
            }
        }

        /// <summary>
        /// Only Move is offered, so a drop target cannot choose Copy or Link.
        /// </summary>
        public DragDropEffects SupportedEffects
        {
            get
            {
                return DragDropEffects.Move;
            }
        }


        TreeViewItem GetContainerFromPoint(UIElement element, Point mouse)
        {
            DropHintType hint;
            return GetContainerFromPoint(element, mouse, out hint);
        }

        /// <summary>
        /// After hit-testing, the method walks up from the visual that was hit to the first
        /// TreeViewItem. When nothing is hit, or no item is found, it returns null and leaves the
        /// hint as Outside.
        /// </summary>
        TreeViewItem GetContainerFromPoint(UIElement element, Point mouse, out DropHintType hint)
        {
            hint = DropHintType.Outside;

            HitTestResult ht = VisualTreeHelper.HitTest(element, mouse);
            if (ht == null)
                return null;

            DependencyObject dobj = ht.VisualHit;
            while (dobj != null)
            {
                TreeViewItem tvi = dobj as TreeViewItem;
                if (tvi != null)
                {
                    double height = tvi.RenderSize.Height;
                    Point p = TranslatePoint(mouse, tvi);
                    // The item is split by height into the top 30%, the middle 40% and the bottom
                    // 30%. For a 20-pixel row, Y 15 (above 14) gives Below, Y 4 (under 6) gives
                    // Above, and Y 10 gives Inside.
                    if (p.Y > height * 0.7)
                        hint = DropHintType.Below;
                    else if (p.Y < height * 0.3)
                        hint = DropHintType.Above;
                    else
                        hint = DropHintType.Inside;

                    return tvi;
                }

                // VisualTreeHelper.GetParent accepts only Visual and Visual3D objects, so other
                // elements, such as content elements in text, are climbed through the logical tree
                // instead.
                if (dobj is Visual || dobj is System.Windows.Media.Media3D.Visual3D)
                    dobj = VisualTreeHelper.GetParent(dobj);
                else
                    dobj = LogicalTreeHelper.GetParent(dobj);

            }
            return null;
        }

        /// <summary>
        /// When the point is not over an item, the element itself is returned, and IsDraggable then
        /// rejects it unless it is a TreeViewItem.
        /// </summary>
        public UIElement GetElementToDrag(UIElement element, Point mouse)
        {
            TreeViewItem tvi = GetContainerFromPoint(element, mouse);
            if (tvi == null) 
                return element;

            return tvi;
        }

        /// <summary>
        /// Wraps an HTML fragment in the clipboard HTML format: a header giving byte offsets,
        /// followed by a full HTML document with the fragment between StartFragment and EndFragment
        /// markers. Byte counts use UTF-8, the same encoding named in the prefix's meta tag.
        /// </summary>
        public static string HtmlClipboardData(string html)
        {
            StringBuilder sb = new StringBuilder();
            Encoding enc = Encoding.UTF8;

            string Header = 
@"
Version: 1.0
StartHTML: {0:000000}
EndHTML: {1:000000}
StartFragment: {2:000000}
EndFragment: {3:000000}
";

            string Prefix = 
@"
<!DOCTYPE HTML PUBLIC ""-//W3C//DTD HTML 4.0 Transitional//EN"">
<html>
<head>
<meta http-equiv=Content-Type content=""text/html; charset={0}"">
</head>
<body>
<!--StartFragment-->
";
            Prefix = String.Format(Prefix, enc.WebName);

            string Suffix = 
@"
<!--EndFragment-->
</body>
</html>
";
            int HeaderLength = enc.GetByteCount(Header);
            HeaderLength -= 16; //8 places * 2 tags

            int Prefixlength = enc.GetByteCount(Prefix);
            int HTMLlength = enc.GetByteCount(html);
            int Suffixlength = enc.GetByteCount(Suffix);

            // The offsets are chained in byte order. With a header result H, a 200-byte prefix, a
            // 10-byte fragment and a 40-byte suffix, the values are StartHTML H, StartFragment
            // H+200, EndFragment H+210 and EndHTML H+250.
            int startHtml = HeaderLength;
            int startFragment = startHtml + Prefixlength;
            int endFragment = startFragment + HTMLlength;
            int endHtml = endFragment + Suffixlength;

            // Argument order matches StartHTML, EndHTML, StartFragment, EndFragment in the header.
            sb.AppendFormat(Header, startHtml, endHtml, startFragment, endFragment);
            sb.Append(Prefix);
            sb.Append(html);
            sb.Append(Suffix);

            return sb.ToString();
        }

        /// <summary>
        /// The node itself is the main payload. When its ClipboardData callback returns non-empty
        /// text for the node's Data, the same text is also offered as HTML, ANSI and Unicode text,
        /// so targets that only read text formats can use it.
        /// </summary>
        public DataObject GetDataObject(UIElement draggedElt)
        {
            Stuff draggedStuff = (draggedElt as TreeViewItem).Header as Stuff;
            DataObject dataObject = new DataObject(draggedStuff);
            if (draggedStuff.ClipboardData != null)
            {
                string data = draggedStuff.ClipboardData(draggedStuff.Data);
                if (!string.IsNullOrEmpty(data))
                {
                    dataObject.SetData("HTML Format", HtmlClipboardData(data));
                    dataObject.SetData("Text", data);
                    dataObject.SetData("UnicodeText", data);
                }
            }
            return dataObject;
        }

        public void FinishDrag(UIElement draggedElt, DragDropEffects finalEffects)
        {
            if ((finalEffects & DragDropEffects.Move) == DragDropEffects.Move)
            {
            }
        }

        /// <summary>
        /// Dragging requires a TreeViewItem whose header is a Stuff node and a tree with AllowDrop
        /// set. Root nodes, which have a null Parent, also need CanDragAndDropRoot.
        /// </summary>
        public bool IsDraggable(UIElement dragElt)
        {
            if (dragElt is TreeViewItem && AllowDrop)
            {
                Stuff s = (dragElt as TreeViewItem).Header as Stuff;
                if (s != null)
                    return CanDragAndDropRoot || s.Parent != null;
            }
            return false;
        }
        #endregion

        #region IDropTargetAdvisor Members

        public UIElement TargetUI
        {
            get
            {
                return _sourceAndTargetElt;
            }
            set
            {
                _sourceAndTargetElt = value;
            }
        }

        public bool IsValidDataObject(IDataObject obj)
        {
            return GetStuffData(obj) != null;
        }

        /// <summary>
        /// Returns the first value among the data object's formats that is a Stuff node, whatever
        /// the format is called. It returns null when none is found, which is the only thing
        /// IsValidDataObject checks.
        /// </summary>
        private Stuff GetStuffData(IDataObject obj)
        {
            foreach (string format in obj.GetFormats())
            {
                Stuff stuff = obj.GetData(format) as Stuff;
                if (stuff != null)
                    return stuff;
            }

            return null;
        }

        /// <summary>
        /// Uses the dragged node's name, trimmed with an ellipsis to at most half the tree's width.
        /// With ActualWidth 300 and a desired width of 200, the feedback is 150 wide. It is
        /// translucent and not hit-testable, so it does not block the hit tests made while
        /// dragging.
        /// </summary>
        public UIElement GetVisualFeedback(IDataObject obj)
        {
            string s = GetStuffData(obj).Name;
            TextBlock tb = new TextBlock();
            tb.TextTrimming = TextTrimming.CharacterEllipsis;
            tb.Text = s;
            tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            tb.Width = tb.DesiredSize.Width < ActualWidth / 2 ? tb.DesiredSize.Width : ActualWidth/2;
            tb.Height = tb.DesiredSize.Height;
            tb.Opacity = 0.8;
            tb.IsHitTestVisible = false;
            return tb;
        }

        /// <summary>
        /// Resolves the drop in stages: the item under the point, then the target parent and index,
        /// then the folder rules, the cycle check, the Below shift, and the folders-before-files
        /// clamp. It finally lets the DropStuffMovement handler act or moves the node itself. It
        /// returns false only when no item or node is found or the move would nest a folder in
        /// itself.
        /// </summary>
        public bool OnDropCompleted(IDataObject obj, Point dropPoint)
        {
            DropHintType dropHint;
            TreeViewItem tviDest = GetContainerFromPoint(this, dropPoint, out dropHint);
            if (tviDest == null)
                return false;

            Stuff dest = (Stuff)tviDest.Header;
            Stuff movedStuff = GetStuffData(obj);
            if (movedStuff == null || dest == null)
                return false;

            var rootStuff = ItemsSource as ObservableCollection<Stuff>;

            // With a single root folder, the visible top level is that folder's children, so
            // indices and membership are measured there.
            if (SingleRootFolder && rootStuff.Count > 0)
                rootStuff = rootStuff[0].MoreStuff;

            Stuff source = movedStuff.Parent;
            // Dropping onto a folder puts the node at the folder's first position. Dropping onto a
            // non-folder puts it at that node's position among its siblings, in its parent or in
            // the root collection.
            Stuff target = dest.IsContainer ? dest : dest.Parent;

            int targetIndex = -1;
            if (dest.IsContainer)
                targetIndex = 0;
            else if (target != null)
                targetIndex = target.MoreStuff.IndexOf(dest);
            else
                targetIndex = rootStuff.IndexOf(dest);

            // This runs when a folder is dropped into a folder and nesting is off. Under a single
            // root folder, a drop into the root folder itself is still allowed.
            if (CanDragAndDropNestedFolders == false && movedStuff.IsContainer && target != null && (!SingleRootFolder || target.Parent != null))
            {
                // Not allowed to nest folders within each other: find the root folder after which the moved stuff was dropped.
                Stuff rootStuffMoveAfter;
                // Climbs from the target until it reaches a node held in the root collection. The
                // folder then goes into that node's parent, at that node's index.
                for (rootStuffMoveAfter = target; !rootStuff.Contains(rootStuffMoveAfter); rootStuffMoveAfter = rootStuffMoveAfter.Parent);

                target = rootStuffMoveAfter.Parent;
                targetIndex = rootStuff.IndexOf(rootStuffMoveAfter);
            }

            // A folder cannot move into itself or into a folder inside it.
            for (Stuff t = target; t != null; t = t.Parent)
                if (t == movedStuff)
                    return false;

            // A null parent means the node lives in the root collection, so both the source and
            // the target fall back to it.
            ObservableCollection<Stuff> sourceStuffs = source != null ? source.MoreStuff : rootStuff;
            ObservableCollection<Stuff> targetStuffs = target != null ? target.MoreStuff : rootStuff;

            // Below moves the index one step past the item that was hit. For example, dropping
            // below the item at index 2 gives 3. The result is clamped to the collection size, and
            // an index of -1 means append at the end.
            if (targetIndex != -1)
            {
                if (dropHint == DropHintType.Below)
                    targetIndex++;
                targetIndex = Math.Min(targetIndex, targetStuffs.Count);
            }
            else
                targetIndex = targetStuffs.Count;

            // Finds the first non-folder child. Folders are kept before files: for [F1, F2, a, b],
            // firstFileIndex is 2, so a file aimed at index 0 lands at 2 and a folder aimed at 3
            // lands at 2.
            int firstFileIndex = 0;
            for (; firstFileIndex < targetStuffs.Count; ++firstFileIndex)
            {
                if (targetStuffs[firstFileIndex].IsContainer == false)
                {
                    break;
                }
            }

            targetIndex = movedStuff.IsContainer ? Math.Min(targetIndex, firstFileIndex) : Math.Max(targetIndex, firstFileIndex);

            DropStuffMovementEventArgs arg = new DropStuffMovementEventArgs(movedStuff, target, targetIndex);
            OnDropStuffMovement(arg);
            // The index is computed before the removal. In the same list [a, b, c, d], moving a to
            // index 3 removes it first, then steps back to 2, giving [b, c, a, d], so the node
            // still ends up just before d.
            if (!arg.MovementHandled)
            {
                int removeIndex = sourceStuffs.IndexOf(movedStuff);
                sourceStuffs.Remove(movedStuff);

                if (sourceStuffs == targetStuffs && removeIndex < targetIndex)
                    --targetIndex;

                targetIndex = Math.Min(targetIndex, targetStuffs.Count);
                targetStuffs.Insert(targetIndex, movedStuff);
            }
            return true;
        }

        public bool ApplyMouseOffset
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// The whole tree is the container that DragDropManager uses as the drag and drop surface.
        /// </summary>
        public UIElement GetTopContainer()
        {
            return this;
        }
        #endregion

        /// <summary>
        /// A depth-first search through the visual children that returns the first ScrollViewer
        /// found, normally the one in the TreeView's template. It returns null for anything that is
        /// neither a Visual nor a Visual3D.
        /// </summary>
        private DependencyObject FindScroll(DependencyObject depObj)
        {
            if (depObj is ScrollViewer)
            {
                return (ScrollViewer)depObj;
            }
            if (depObj is Visual || depObj is System.Windows.Media.Media3D.Visual3D)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    DependencyObject found = FindScroll(VisualTreeHelper.GetChild(depObj, i));
                    if (found is ScrollViewer)
                    {
                        return (ScrollViewer)found;
                    }
                }
            }
            else
                depObj = LogicalTreeHelper.GetParent(depObj);

            return null;
        }
        /// <summary>
        /// Cached after the first successful search, so the search is repeated only while it keeps
        /// returning null.
        /// </summary>
        ScrollViewer m_scrollViewer;
        private ScrollViewer ScrollViewer
        {
            get
            {
                if (m_scrollViewer == null)
                {
                    m_scrollViewer = (ScrollViewer)FindScroll(this);
                }
                return m_scrollViewer;
            }
        }

        /// <summary>
        /// Scrolls by ScrollingOffset when the pointer is within ScrollBorderHeight of either edge,
        /// and clamps the result to the range from 0 to ScrollableHeight. With a viewport height of
        /// 400, Y 390 is 10 from the bottom, so the view scrolls 3 pixels down. Y 5 scrolls 3
        /// pixels up.
        /// </summary>
        internal void ScrollIfNeeded(Point mouseLocation)
        {
            if (ScrollViewer != null)
            {
                double? newOffset = null;
                if (ScrollViewer.ViewportHeight - mouseLocation.Y < ScrollBorderHeight)
                {
                    newOffset = ScrollingOffset;
                }
                else if (mouseLocation.Y < ScrollBorderHeight)
                {
                    newOffset = -ScrollingOffset;
                }

                if (newOffset != null)
                {
                    newOffset = newOffset + ScrollViewer.VerticalOffset;
                    if (newOffset < 0)
                    {
                        newOffset = 0;
                    }
                    else if (newOffset > ScrollViewer.ScrollableHeight)
                    {
                        newOffset = ScrollViewer.ScrollableHeight;
                    }
                    ScrollViewer.ScrollToVerticalOffset(newOffset.Value);
                }
            }
        }
        /// <summary>
        /// Expands the nearest TreeViewItem above the element being dragged over, so that its
        /// children become visible and can be dropped onto.
        /// </summary>
        internal void OpenIfNeeded(UIElement target, Point mouseLocation)
        {
            var treeItem = GetNearestContainer(target);
            if (treeItem != null && !treeItem.IsExpanded)
            {
                treeItem.IsExpanded = true;
            }
        }


        /// <summary>
        /// Outside means that no item was hit. The other three values give the band of the item the
        /// pointer is in, as set in GetContainerFromPoint.
        /// </summary>
        private enum DropHintType
        {
            Outside,
            Above,
            Inside,
            Below
        }

        /// <summary>
        /// Each drag-over event can auto-scroll the tree and expand the item under the pointer
        /// before the drop is made.
        /// </summary>
        protected override void OnPreviewDragOver(DragEventArgs e)
        {
            base.OnPreviewDragOver(e);

            Point mousePos = e.GetPosition(this);

            ScrollIfNeeded(mousePos);
            var originalSrc = e.OriginalSource as UIElement;
            OpenIfNeeded(originalSrc, mousePos);


            DropHintType dropHint;
            var container = GetContainerFromPoint(originalSrc, mousePos, out dropHint);
        }

        /// <summary>
        /// When new stuff is added or stuff is removed or the entire list of stuff is replaced, we would still like the
        /// ContainerGenerator to recognize already generated items. Otherwise new creation of unnecessary TreeViewItems would
        /// happen as well as binding problems with TreeViewItem.IsSelected.
        /// </summary>
        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// Top-level items get MyTreeViewItem containers, which carry the same empty OnItemsChanged
        /// override as the tree.
        /// </summary>
        protected override DependencyObject GetContainerForItemOverride()
        {
            return new MyTreeViewItem();
        }
    }

    /// <summary>
    /// The base OnItemsChanged is not called, so changes to the children of an item are not passed
    /// to TreeViewItem's own handling.
    /// </summary>
    public class MyTreeViewItem : TreeViewItem
    {
        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
        }
    }
}
