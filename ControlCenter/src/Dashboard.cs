/*
 * A templated WPF control that shows a collection of elements in its ItemsNest template part.
 * Whenever the user hovers over or focuses a PagePresenter, it copies that presenter's
 * PageDescription into the PresenterDescription dependency property. Element handlers are attached
 * in three places: OnApplyTemplate for the collection present when the template loads, OnChanged
 * when Presenters is replaced, and OnPresentersChanged for items added later. OnChanged and the
 * element handlers do nothing until the template has set _list, so nothing takes effect before the
 * template is applied.
 */
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows.Automation;
using System.Windows.Input;

/// <summary>
/// Базовый элемент дэшбоарда.
/// Содержит в себе состояние.
/// </summary>
namespace ControlCenter
{
    public class Dashboard : Control
    {
        public static DependencyProperty PresentersProperty;
        public static DependencyProperty PresenterDescriptionProperty;

        /// <summary>
        /// The DefaultStyleKey override makes WPF look up the default style, and with it the
        /// template that holds ItemsNest, under the key typeof(Dashboard). Presenters defaults to
        /// null, and OnChanged runs on every reassignment.
        /// </summary>
        static Dashboard()
        {
            PresenterDescriptionProperty = DependencyProperty.Register(
                "PresenterDescription",
                typeof(string),
                typeof(Dashboard));

            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(Dashboard),
                new FrameworkPropertyMetadata(typeof(Dashboard)));

            PresentersProperty = DependencyProperty.Register(
                "Presenters",
                typeof(ObservableCollection<UIElement>),
                typeof(Dashboard),
            new FrameworkPropertyMetadata(null, OnChanged));
        }

        /// <summary>
        /// Set only when the template contains an ItemsControl named ItemsNest. Being non-null
        /// serves as the "template applied" flag that OnChanged and both element handlers check.
        /// </summary>
        private ItemsControl _list;

        // проброс из PagePresenter PageDescription
        public string PresenterDescription
        {
            set { SetValue(PresenterDescriptionProperty, value); }
            get { return GetValue(PresenterDescriptionProperty) as string; }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // FindName returns null when there is no such part. In that case _list stays null and
            // no element is ever subscribed.
            object itemsNest = Template.FindName("ItemsNest", this);
            if (itemsNest is ItemsControl)
            {
                _list = itemsNest as ItemsControl;
                // With no collection yet, subscribing is left to OnChanged, which by then finds
                // _list set.
                if (Presenters == null)
                    return;
                Presenters.CollectionChanged += OnPresentersChanged;
                foreach(var el in Presenters)
                {
                    el.GotFocus += el_GotFocus;
                    el.MouseEnter += el_MouseEnter;
                }
            }
        }

        /// <summary>
        /// Presenters added to the collection after it was assigned are subscribed as they come.
        /// </summary>
        private void OnPresentersChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // NewItems is null for Remove and Reset, so only actions that carry new items attach
            // handlers.
            if (e.NewItems == null)
                return;
            foreach (UIElement el in e.NewItems)
            {
                el.GotFocus += el_GotFocus;
                el.MouseEnter += el_MouseEnter;
            }
        }

        /// <summary>
        /// Only a PagePresenter sender changes the description. Other UIElements in the collection
        /// are ignored.
        /// </summary>
        private void el_MouseEnter(object sender, MouseEventArgs e)
        {
            if (_list != null)
            {
                var presenter = sender as PagePresenter;

                if (presenter != null)
                {
                    PresenterDescription = presenter.PageDescription;
                }
            }
        }

        /// <summary>
        /// GotFocus bubbles, and sender is the element the handler is attached to. Focus landing on
        /// a control inside a presenter therefore also updates the description.
        /// </summary>
        private void el_GotFocus(object sender, RoutedEventArgs e)
        {
            if (_list != null)
            {
                if (sender is PagePresenter)
                {
                    PresenterDescription = (sender as PagePresenter).PageDescription;
                }
            }
        }

        /// <summary>
        /// Moves subscriptions from the old collection and its elements to the new ones. Example:
        /// if Presenters is set in XAML before the template loads, this returns early, and
        /// OnApplyTemplate subscribes that collection once later.
        /// </summary>
        static private void OnChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            // The callback is registered only for PresentersProperty, which Dashboard owns, so
            // sender is the Dashboard whose property changed.
            var dashboard = (sender as Dashboard);
            if (dashboard._list == null)
                return;

            if (e.OldValue != null)
            {
                (e.OldValue as ObservableCollection<UIElement>).CollectionChanged -= dashboard.OnPresentersChanged;
                foreach(UIElement el in e.OldValue as ObservableCollection<UIElement>)
                {
                    el.GotFocus -= dashboard.el_GotFocus;
                    el.MouseEnter -= dashboard.el_MouseEnter;
                }
            }

            // Assigning null leaves no collection or element subscribed.
            if (e.NewValue == null)
                return;

            (e.NewValue as ObservableCollection<UIElement>).CollectionChanged += dashboard.OnPresentersChanged;
            foreach (UIElement el in e.NewValue as ObservableCollection<UIElement>)
            {
                el.GotFocus += dashboard.el_GotFocus;
                el.MouseEnter += dashboard.el_MouseEnter;
            }
        }

        /// <summary>
        /// The as cast makes the getter return null while nothing has been assigned.
        /// </summary>
        public ObservableCollection<UIElement> Presenters
        {
            get { return GetValue(PresentersProperty) as ObservableCollection<UIElement>; }
            set { SetValue(PresentersProperty, value); }
        }
    }
}
