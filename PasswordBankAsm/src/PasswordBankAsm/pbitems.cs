/*
 * Builds the flat item list for a password-bank tree. It loads a root folder, trims registrations
 * over the edition's limits when the full version is not active, wraps the tree in PbFolder
 * objects and adds every item in PbFolder.GetItemList order. The first constructor serves the live
 * store and rebuilds the shared move-to-folder menu. The second wraps a separate folder tree whose
 * limits account for registrations already held by a given live collection, and TestLimits reuses
 * the limit pass in counting-only mode.
 */
using System.Collections;
using System.Collections.Generic;
using PasswordBankClr;
using ControlCenter.EnhancedListBox;

namespace PasswordBankAsm
{
  public class PbItems : DataItems
  {
    PbHelper _pbHelper;
    PbFolder _root;
    System.Windows.Threading.Dispatcher _dispatcher;

    /// <summary>
    /// Remaining budgets, lowered by LimitRegistrations as it counts.
    /// </summary>
    int _maxWebRegs = PbHelper.GetMaxWebRegs();
    int _maxDlgRegs = PbHelper.GetMaxDlgRegs();

    #region CLASS
    public PbItems(PbHelper pbHelper, System.Windows.Threading.Dispatcher dispatcher)
    {
      _pbHelper = pbHelper;

      RegistrationFolder pbclrRoot = pbHelper._pbclr.GetRootFolder();

      LimitRegistrations(pbclrRoot, ref _maxWebRegs, ref _maxDlgRegs, false);

      _root = new PbFolder(pbHelper, this, pbclrRoot, null, 0);
      _root.MoveToFolderOp.Title = _root.Name = ControlCenter.InfraTools.GetString("PbRootFolder");
      _root.Operations = new ControlCenter.EnhancedListBox.Operations(pbHelper._commandTarget);

      _pbHelper._moveToFolderOps.Clear();

      foreach (Item item in _root.GetItemList())
      {
        Add(item);
        // Menu entries are added in the same tree order as the items, so each folder's entry comes
        // after its parent's.
        if (item is PbFolder) _pbHelper._moveToFolderOps.Add(((PbFolder)item).MoveToFolderOp);
      }

      _dispatcher = dispatcher;

      RefreshFavIconsOnBackground();
    }

    public PbItems(PbHelper pbHelper, RegistrationFolder pbRoot, PbItems realRoot)
    {
      _pbHelper = pbHelper;

      // Registrations already held by the live collection use up part of the budget first.
      _maxWebRegs -= realRoot.Root.GetRegistrationsCount(RegType.RT_WEBREGISTRATION);
      _maxDlgRegs -= realRoot.Root.GetRegistrationsCount(RegType.RT_DIALOGREGISTRATION);

      int mwr = _maxWebRegs, mdr = _maxDlgRegs;
      LimitRegistrations(pbRoot, ref _maxWebRegs, ref _maxDlgRegs, false);
      // The message shows whenever the counting pass lowered either budget.
      if (_maxWebRegs < mwr || _maxDlgRegs < mdr)
        _pbHelper.ShowLimitMessage();

      _root = new PbFolder(
          pbHelper, this, pbRoot, null, 0);
      foreach (Item item in _root.GetItemList())
        Add(item);
    }
    #endregion
    #region PROPERTIES
    public PbFolder Root
    {
      get
      {
        return _root;
      }
    }
    #endregion

    #region CORE
    public void RefreshFavIconsOnBackground()
    {
      Root.RefreshFavIcons();
    }
    #endregion
    #region LIMITS
    /// <summary>
    /// Budgets are shared by reference across the recursion, so the limit spans the whole tree,
    /// with a folder's own registrations counted before its subfolders. The post-decrement keeps a
    /// registration while the budget was still positive: with 2 allowed and three web registrations
    /// the budget reads 2, 1, 0, and the third, seen at 0, is marked; budgets may end negative.
    /// </summary>
    protected void LimitRegistrations(RegistrationFolder folder, ref int allowedWebRegs, ref int allowedDlgRegs, bool onlyCount)
    {
      ControlCenter.DataSource ds = (ControlCenter.DataSource)((System.Windows.Controls.UserControl)_pbHelper._commandTarget).DataContext;
      if (ds.IsFullVersion) return;

      ArrayList toRemove = new ArrayList();

      foreach (Registration r in folder.mRegistrations)
        if (r.mType == RegType.RT_WEBREGISTRATION)
        {
          if (allowedWebRegs-- <= 0)
            toRemove.Add(r);
        }
        else if (r.mType == RegType.RT_DIALOGREGISTRATION)
        {
          if (allowedDlgRegs-- <= 0)
            toRemove.Add(r);
        }

      foreach (RegistrationFolder f in folder.mSubfolders)
        LimitRegistrations(f, ref allowedWebRegs, ref allowedDlgRegs, onlyCount);

      // Removal is deferred because the list cannot change during its own foreach, and it is
      // skipped when onlyCount is set.
      if (!onlyCount)
        foreach (Registration r in toRemove)
          folder.mRegistrations.Remove(r);
    }

    /// <summary>
    /// Counts with fresh budgets and removes nothing. With shouldBeOver false it asks whether one
    /// more registration fits (remaining &gt; 0); with true, whether the count is within the limit
    /// (remaining &gt;= 0). A limit of 10 with 10 web registrations leaves 0, giving false and true
    /// respectively.
    /// </summary>
    public bool TestLimits(bool forWebRegs, bool shouldBeOver)
    {
      ControlCenter.DataSource ds = (ControlCenter.DataSource)((PasswordBank)_pbHelper._commandTarget).DataContext;
      if (ds.IsFullVersion) return true;

      int mwr = PbHelper.GetMaxWebRegs(), mdr = PbHelper.GetMaxDlgRegs();
      LimitRegistrations(Root.PbClrFolder, ref mwr, ref mdr, true);

      int availableRegs = forWebRegs ? mwr : mdr;
      if (!shouldBeOver)
        return availableRegs > 0;
      else
        return availableRegs >= 0;
    }
    #endregion
  }
}
