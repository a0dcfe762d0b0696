/*
 * Acts as both drag source advisor and drop target advisor for an element inside a DragIcon.
 * Assigning the element through SourceUI or TargetUI stores it in one shared field and registers
 * the advisor with the enclosing DragIcon. When a drag starts, GetDataObject packs the visual and
 * its image, and for recognised action names it also adds an ApplicationRecord under
 * "AppLaunchDnD". Drop targets accept only data carrying that record, and they show the dragged
 * visual as a thumbnail at most 32 units wide.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using ControlCenter.DragDrop;
using QlClr;

namespace ControlCenter
{
    public class AppLaunchDragDropAdvisor : IDragSourceAdvisor, IDropTargetAdvisor
    {
        #region IDragAdvisor Members

        /// <summary>
        /// Shared backing field for SourceUI and TargetUI, so setting either one replaces the
        /// element used by both.
        /// </summary>
        private UIElement _sourceAndTargetElt;
        public UIElement SourceUI
        {
            get { return _sourceAndTargetElt; }

            set { UpdateSourceAndTarget(value); }
        }

        public DragDropEffects SupportedEffects
        {
            get { return DragDropEffects.Copy | DragDropEffects.Move; }
        }

        public DataObject GetDataObject(UIElement draggedElt)
        {
            DataObject data = new DataObject();
            DragIcon dragIcon = InfraTools.FindParentElement<DragIcon>(draggedElt as FrameworkElement);
            // The enclosing DragIcon is stored if there is one, otherwise the element itself, so
            // GetVisualFeedback(IDataObject) can draw it later.
            data.SetData("Visual", dragIcon ?? draggedElt);
            // Without a DragIcon there is no image, action or launch record to carry.
            if (dragIcon == null)
                return data;

            data.SetImage(dragIcon.Image);
            // run application from off controle center drag drop.
            ApplicationRecord ar = new ApplicationRecord(ApplicationRecordType.Custom);
            ar.mRecordTypeParameter = dragIcon.Parameter;
            ar.mApplication = dragIcon.Action;
            // Each known action name selects its own record type; any other name leaves the record
            // as Custom.
            if (ar.mApplication == "Lock") ar.mRecordType = ApplicationRecordType.ActionLock; 
            else if (ar.mApplication == "Logoff") ar.mRecordType = ApplicationRecordType.ActionLogoff;
            else if (ar.mApplication == "ControlCenter") ar.mRecordType = ApplicationRecordType.AppControlCenter;
            else if (ar.mApplication == "WebReg") ar.mRecordType = ApplicationRecordType.ActionWebReg;
            else if (ar.mApplication == "Hibernate") ar.mRecordType = ApplicationRecordType.ActionHibernate;
            else if (ar.mApplication == "Startmenu") ar.mRecordType = ApplicationRecordType.AppStartmenu;
            else if (ar.mApplication == "Biomenu") ar.mRecordType = ApplicationRecordType.AppBiometry;
            else if (ar.mApplication == "WebRegTempl") ar.mRecordType = ApplicationRecordType.ActionWebRegTempl;
            // Only a recognised action produces a record, so only such drags pass
            // IsValidDataObject. The text and description come from the DragIcon that templates
            // the stored element, not from the dragged one.
            if (ar.mRecordType != ApplicationRecordType.Custom) {
                ar.mParameters = ((DragIcon)((FrameworkElement)_sourceAndTargetElt).TemplatedParent).Text;
                ar.mTitle = ((DragIcon)((FrameworkElement)_sourceAndTargetElt).TemplatedParent).Description;
                data.SetData("AppLaunchDnD", ar);
            }
            return data;
        }

        public void FinishDrag(UIElement draggedElt, DragDropEffects finalEffects)
        {
        }

        // Called by the framework to determine if the element can be dragged
        public bool IsDraggable(UIElement dragElt)
        {
            return true;
        }

        #endregion

        #region IDropTarget Members
        public UIElement TargetUI
        {
            get { return _sourceAndTargetElt; }

            set { UpdateSourceAndTarget(value); }
        }

        #endregion

        #region Misc private functions
        
        /// <summary>
        /// Stores the source and target element and registers this advisor
        /// with the DragIcon that encloses it.
        /// </summary>
        /// <param name="elem"></param>
        private void UpdateSourceAndTarget(UIElement elem)
        {
            // Assigning the same element again skips the parent walk and the repeated
            // registration.
            if (elem == _sourceAndTargetElt) {
                // no change
                return;
            }

            _sourceAndTargetElt = elem;

            // Find the enclosing DragIcon and register this advisor with it.
            FrameworkElement fe = elem as FrameworkElement;
            while (fe != null) {
                if (fe is DragIcon) {
                    DragIcon dragIcon = fe as DragIcon;
                    dragIcon.SetAppLaunchAdvisor(this);
                    break;
                }
                // Moves up through the logical parent, or through the templated parent for
                // elements inside a control template. The walk stops when a DragIcon is found or
                // the chain ends.
                fe = (fe.Parent ?? fe.TemplatedParent) as FrameworkElement;
            }
        }

        public bool IsValidDataObject(IDataObject obj)
        {
            return obj.GetDataPresent("AppLaunchDnD");
        }

        public UIElement GetVisualFeedback(UIElement uiElt)
        {
            Rectangle r = new Rectangle();
            // Caps the width at 32 and scales the height by the same ratio: a 64x48 element gives
            // 32 by 24, while a 20x10 element keeps ratio 1 and stays 20 by 10.
            r.Width = Math.Min(uiElt.DesiredSize.Width, 32);
            double ratio = r.Width / uiElt.DesiredSize.Width;
            r.Height = uiElt.DesiredSize.Height * ratio;

            // Use a VisualBrush to display the UIElt
            r.Fill = new VisualBrush(uiElt);
            r.Opacity = 1.0;
            // Keeps the feedback rectangle out of mouse hit testing.
            r.IsHitTestVisible = false;

            return r;
        }

        public UIElement GetVisualFeedback(IDataObject obj)
        {
            // Without a "Visual" entry, an empty Rectangle is returned as feedback.
            return (obj.GetDataPresent("Visual")) ? GetVisualFeedback(obj.GetData("Visual") as UIElement) : new Rectangle();
        }

        /// <summary>
        /// Raised when a drop is completed on our owner window.
        /// </summary>
        public bool OnDropCompleted(IDataObject obj, Point dropPoint)
        {
            // Reports every drop as not handled.
            return false;
        }

        #endregion
        #region IDropTargetAdvisor Members


        public UIElement GetElementToDrag(UIElement element, Point mouse)
        {
            return element;
        }

        public bool ApplyMouseOffset
        {
            get { return false; }
        }

        public UIElement GetTopContainer()
        {
            // Uses the content of the application's main window as the top container.
            return (UIElement)Application.Current.MainWindow.Content;
        }

        #endregion
    }
}
