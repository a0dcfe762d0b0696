using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;

using System.Windows.Media.Imaging;

namespace ControlCenter {
  public class ProxyPage : IPage {

    #region IPage Members
    
    public bool NeedsUserVerified() { return false; }
    
    IPage _page;
    string _name;
    PageCache _cache;

    public ProxyPage(string name, PageCache cache) { _name = name; _cache = cache; }

    /// <summary>
    /// If the cache returns null, _page stays null and the lookup is tried again on the next call.
    /// </summary>
    void AssurePageLoaded() { if (_page == null) _page = _cache.GetPage(_name); }
    
    public IPage Page { 
      get {
        AssurePageLoaded();
        return _page;  
      }
    }

    public bool IsChangePossible(ref object page) {
      AssurePageLoaded();
      return _page.IsChangePossible(ref page);
    }
    public bool WillActivate() {
      AssurePageLoaded();
      return _page.WillActivate();
    }
    public void OnActivated(IPage lastPage) {
      AssurePageLoaded();
      _page.OnActivated(lastPage);
    }
    public string GetName() { 
      // Before the page is loaded, its name comes from the cache's string id, so reading the name
      // does not load the page.
      if (_page == null) return InfraTools.GetString(_cache.GetPageNameId(_name));
      return _page.GetName(); 
    }
    public string GetDescription() {
      AssurePageLoaded();
      return _page.GetDescription();
    }
    public Array GetLinks() {
      AssurePageLoaded();
      return _page.GetLinks();
    }
    public BitmapSource GetIcon() {
      AssurePageLoaded();
      return _page.GetIcon();
    }
    public BitmapSource GetIcon2() {
      AssurePageLoaded();
      return _page.GetIcon2();
    }
    public void LinkFired(byte number) {
      AssurePageLoaded();
      _page.LinkFired(number);
    }
    public PagePresenter GetPresenter() {
      AssurePageLoaded();
      return _page.GetPresenter();
    }
    public void Initialize(DataSource ds) {
      AssurePageLoaded();
      _page.Initialize(ds);
    }
    
    public double GetMaxHeight() {
      AssurePageLoaded();
      return _page.GetMaxHeight();
    }
    public double GetMaxWidth() {
      AssurePageLoaded();
      return _page.GetMaxWidth();
    }
    /// <summary>
    /// Always the proxy's own name, even after loading; the wrapped page's GetId is never asked.
    /// </summary>
    public string GetId() { return _name; }

    public void CustomAction(string param) {
      AssurePageLoaded();
      _page.CustomAction(param);
    }

    public bool IsAvailable() {
      // Names the cache marks always-available return true without loading; otherwise the page is
      // loaded and asked.
      if (_page == null) {
        if (_cache.IsAlwaysAvailable(_name)) return true;
        AssurePageLoaded();
      }
      return _page.IsAvailable();
    }
    
    #endregion

    /// <summary>
    /// A proxy yields its wrapped page, loading it if needed; any other value, including null, is
    /// returned unchanged.
    /// </summary>
    public static IPage NoProxy(IPage page) {
      ProxyPage pp = page as ProxyPage;
      if (pp == null) return page;
      return pp.Page;
    }
  }
}
