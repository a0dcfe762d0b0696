/*
 * Implements IPage as a page wrapping an optional WPF element, with fixed answers to most page
 * queries (always available, change always allowed, no user check). Name, description and icon
 * come from constructor arguments. Size queries measure the wrapped element, and Initialize binds
 * a data source to it. Every instance registers itself with one static PagePresenter, which is
 * shared by all instances.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;

namespace ControlCenter
{
    class DefaultPage : IPage
    {
        private FrameworkElement _fe;
        private String _name;
        private String _description;
        private String _iconFile;

        public bool NeedsUserVerified()
        {
            return false;
        }

        public DefaultPage(FrameworkElement fe)
            : this(fe, null, null, null)
        {
        }

        public DefaultPage(FrameworkElement fe, String name, String description, String iconFile)
        {
            _fe = fe;
            // Because the presenter is static, each newly built DefaultPage replaces the previous
            // one as its ChildPage. The static initializer runs before any constructor, so the
            // presenter is never null here.
            PagePresenterObject.ChildPage = this;
            _name = name;
            _description = description;
            _iconFile = iconFile;
        }

        public static PagePresenter PagePresenterObject = new PagePresenter();

        public bool IsChangePossible(ref object page)
        {
            return true;
        }

        public bool WillActivate()
        {
            return true;
        }

        public void OnActivated(IPage lastPage)
        {
        }

        
        public string GetName()
        {        
            // A page made with the one-argument constructor reports an empty name and description
            // rather than null.
            return _name ?? "";
        }

        public string GetDescription()
        {
            return _description ?? "";
        }

        public Array GetLinks()
        {
            // Returns ten null entries, not real links.
            return new string[10];
        }
        public BitmapSource GetIcon()
        {
            if (_iconFile != null)
            {
                BitmapImage bi = new BitmapImage();
                bi.BeginInit();
                // The icon file name is joined to the current skin path with a slash.
                // RelativeOrAbsolute accepts either kind of path. GetIcon2 builds the same image.
                bi.UriSource = new Uri(Skin.GetSkinPath() + "/" + _iconFile, UriKind.RelativeOrAbsolute);
                bi.EndInit();
                return bi;
            }
            return null;
        }
        public BitmapSource GetIcon2()
        {
            if (_iconFile != null)
            {
                BitmapImage bi = new BitmapImage();
                bi.BeginInit();
                bi.UriSource = new Uri(Skin.GetSkinPath() + "/" + _iconFile, UriKind.RelativeOrAbsolute);
                bi.EndInit();
                return bi;
            }
            return null;
        }
        public void LinkFired(byte number)
        {
        }
        public PagePresenter GetPresenter()
        {
            return PagePresenterObject;
        }
        public void Initialize(DataSource ds)
        {
            // Without a wrapped element there is nothing to bind, so the data source is ignored.
            if (_fe != null)
                _fe.DataContext = ds;
        }

        public double GetMaxHeight()
        {
            if (_fe != null)
            {
                // Measuring against infinite space yields the element's natural, unconstrained
                // size. A page without an element reports 0.
                _fe.Measure(new System.Windows.Size(Double.PositiveInfinity, Double.PositiveInfinity));
                return _fe.DesiredSize.Height;
            }
            return 0;
        }

        public double GetMaxWidth()
        {
            if (_fe != null)
            {
                _fe.Measure(new System.Windows.Size(Double.PositiveInfinity, Double.PositiveInfinity));
                return _fe.DesiredSize.Width;
            }
            return 0;
        }

        public string GetId()
        {
            // Subclasses get their own type name as id, while plain DefaultPage instances all
            // share one id.
            return GetType().Name;
        }

        public void CustomAction(string param)
        {
        }

        public bool IsAvailable()
        {
            return true;
        }
    }
}
