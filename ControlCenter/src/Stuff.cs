/*
 * Builds a tree of named items, each with an id, icon, arbitrary data, a container flag and a
 * parent link, and raises PropertyChanged from every property setter so bindings can follow edits.
 * Children live in MoreStuff, which is created on first read and watched by OnMoreStuffChanged.
 * That handler sets a child's Parent to this node when the child is added and clears it when the
 * child is removed or replaced. The nested collection turns Clear into single removals so that the
 * handler also sees cleared children.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows.Media.Imaging;

namespace ControlCenter
{
    public class Stuff : INotifyPropertyChanged
    {
        /// <summary>
        /// Converts a node's data object to text; an instance is held in the public ClipboardData
        /// field.
        /// </summary>
        public delegate string PrepareData(object data);

        private string _name;
        private Guid _id;
        private Stuff _parent;
        private bool _container;
        private BitmapSource _icon;
        private object _data;
        public PrepareData ClipboardData;
        private ObservableCollection<Stuff> _moreStuff;

        /// <summary>
        /// Name goes through its property, so a new node starts with an empty string rather than
        /// null.
        /// </summary>
        public Stuff()
        {
            Name = string.Empty;
            _container = false;
        }

        public Stuff(string name) : this(name, false)
        {
        }

        /// <summary>
        /// The container flag is written to the field directly, so construction raises no
        /// IsContainer notification.
        /// </summary>
        public Stuff(string name, bool container)
        {
            Name = name;
            _container = container;
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; OnPropertyChanged(new PropertyChangedEventArgs("Name")); }
        }

        public Guid Id
        {
            get { return _id; }
            set { _id = value; OnPropertyChanged(new PropertyChangedEventArgs("Id")); }
        }

        public Stuff Parent
        {
            get { return _parent; }
            set { _parent = value; OnPropertyChanged(new PropertyChangedEventArgs("Parent")); }
        }

        public bool IsContainer
        {
            get { return _container; }
            set { _container = value; OnPropertyChanged(new PropertyChangedEventArgs("IsContainer")); }
        }

        public BitmapSource Icon
        {
            get { return _icon; }
            set { _icon = value; OnPropertyChanged(new PropertyChangedEventArgs("Icon")); }
        }

        public object Data
        {
            get { return _data; }
            set { _data = value; OnPropertyChanged(new PropertyChangedEventArgs("Data")); }
        }

        /// <summary>
        /// Callers that only read the collection still create it, because the getter never returns
        /// null.
        /// </summary>
        public ObservableCollection<Stuff> MoreStuff
        {
            get
            {
                if (_moreStuff == null)
                {
                    _moreStuff = new StuffCollection();
                    // The handler is attached once, at creation; every child change after that
                    // passes through OnMoreStuffChanged.
                    _moreStuff.CollectionChanged += OnMoreStuffChanged;
                }
                return _moreStuff;
            }
        }

        protected virtual void OnMoreStuffChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Stuff stuff;
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                // Only the first new item is read, and it takes this node as parent without being
                // removed from any earlier parent's collection.
                stuff = (Stuff)e.NewItems[0];
                stuff.Parent = this;
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                stuff = (Stuff)e.OldItems[0];
                // The parent is cleared only if it still points here, so a child already added to
                // node B keeps B when it is removed from node A.
                if (stuff.Parent == this)
                    stuff.Parent = null;
            }
            else if (e.Action == NotifyCollectionChangedAction.Replace)
            {
                // The replaced child leaves and the new one takes its place.
                stuff = (Stuff)e.OldItems[0];
                if (stuff.Parent == this)
                    stuff.Parent = null;
                ((Stuff)e.NewItems[0]).Parent = this;
            }
        }

        /// <summary>
        /// Clear removes the children one at a time, so each is reported and loses its Parent.
        /// </summary>
        class StuffCollection : ObservableCollection<Stuff>
        {
            /// <summary>
            /// The base Clear raises one Reset event with no OldItems, which OnMoreStuffChanged
            /// ignores; removing from the end raises one Remove per child, so every child loses its
            /// Parent.
            /// </summary>
            protected override void ClearItems()
            {
                while (Count > 0)
                    RemoveAt(Count - 1);
            }
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Public, so code outside the class can raise a notification for any property name.
        /// </summary>
        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }

        #endregion
    }
}
