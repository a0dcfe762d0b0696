/*
 * Mirrors one password-bank folder from the PasswordBankClr store as a list item, building its
 * whole subtree of subfolders and registrations at construction. It keeps three views of that
 * subtree in step: the store object's mSubfolders and mRegistrations, this object's Subfolders,
 * Registrations and Children, and the flat master collection shared by the whole tree. The master
 * collection holds each folder, then its subfolders' blocks, then its own registrations, which is
 * the order GetItemList produces; LastFolderItem and LastSubfolderItem find insertion points in
 * that order. Edits first ask _pbHelper._pbclr to make the change and throw if it reports failure,
 * and only then update the in-memory lists. Each folder also owns an entry in the shared
 * move-to-folder operation list, matched by TargetId.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ControlCenter;
using ControlCenter.Controls;
using ControlCenter.EnhancedListBox;
using PasswordBankClr;

namespace PasswordBankAsm
{
  public class PbFolder : Folder, IPbItem
  {
    PasswordBankClr.RegistrationFolder _pbclrFolder;
    ObservableCollection<PbFolder> _subFolders;
    ObservableCollection<PbRegistration> _registrations;
    PbHelper _pbHelper;
    /// <summary>
    /// Flat list shared by every item of the tree; AddRegistration and AddFolder repoint incoming
    /// items to it.
    /// </summary>
    PbItems _masterCollection;
    EnhancedListBoxOperation _moveToFolderOp;

    #region CLASS
    /// <summary>
    /// Builds the whole subtree recursively, each child one level deeper. Children receives all
    /// subfolders before all registrations, an order that AddFolder, CreateFolder and
    /// MoveRegistration rely on when they offset Children indices by Subfolders.Count. Nothing is
    /// added to the master collection here; PbItems fills it from GetItemList.
    /// </summary>
    public PbFolder(PbHelper pbHelper, PbItems masterCollection, PasswordBankClr.RegistrationFolder folder, PbFolder parent, int level)
        : base(pbHelper._folderIcon, folder.mName, null, pbHelper._folderOps, parent, null, level)
    {
      _pbclrFolder = folder;
      _pbHelper = pbHelper;
      _masterCollection = masterCollection;

      _subFolders = new ObservableCollection<PbFolder>();
      foreach (PasswordBankClr.RegistrationFolder sfClr in _pbclrFolder.mSubfolders)
      {
        PbFolder sf = new PbFolder(pbHelper, masterCollection, sfClr, this, level + 1);
        _subFolders.Add(sf);
        Children.Add(sf);
      }

      _registrations = new ObservableCollection<PbRegistration>();
      foreach (PasswordBankClr.Registration regClr in _pbclrFolder.mRegistrations)
      {
        PbRegistration reg = new PbRegistration(pbHelper, masterCollection, regClr, this, level + 1);
        _registrations.Add(reg);
        Children.Add(reg);
      }

      // Each folder gets its own copy of the template operation, titled with its name and aimed at
      // its Id; GetMoveToFolderOpIndex finds it again by that Id.
      _moveToFolderOp = _pbHelper._opMoveToFolderItem.GetCopy();
      _moveToFolderOp.Title = this.Name;
      _moveToFolderOp.TargetId = this.Id;
    }
    #endregion

    #region PROPERTIES
    public ObservableCollection<PbFolder> Subfolders
    {
      get
      {
        return _subFolders;
      }
    }

    public ObservableCollection<PbRegistration> Registrations
    {
      get
      {
        return _registrations;
      }
    }

    public PasswordBankClr.RegistrationFolder PbClrFolder
    {
      get
      {
        return _pbclrFolder;
      }
    }

    /// <summary>
    /// Requires a PbFolder parent; the root folder is built with a null parent.
    /// </summary>
    public string ParentGuid
    {
      get
      {
        return ((PbFolder)Parent).PbClrFolder.mGuid;
      }
    }

    /// <summary>
    /// Position of this folder's store object in the parent's mSubfolders, found by GUID; this is
    /// the index the store's subfolder calls are given.
    /// </summary>
    public uint ParentIndex
    {
      get
      {
        return ((PbFolder)Parent).GetPbClrSubfolderIndex(this.PbClrFolder);
      }
    }

    public EnhancedListBoxOperation MoveToFolderOp
    {
      get
      {
        return _moveToFolderOp;
      }
    }

    /// <summary>
    /// Last item of this folder's block in the master collection: the last registration when there
    /// is one, otherwise the end of the last subfolder's block, otherwise this folder. For example,
    /// a folder with one subfolder holding registrations a and b, and no registrations of its own,
    /// yields b.
    /// </summary>
    public Item LastFolderItem
    {
      get
      {
        return (Registrations.Count > 0) ? Registrations[Registrations.Count - 1] : LastSubfolderItem;
      }
    }

    /// <summary>
    /// The item that sits last in the last subfolder's block, at any depth; this folder itself
    /// when it has no subfolders.
    /// </summary>
    public Item LastSubfolderItem
    {
      get
      {
        if (Subfolders.Count > 0)
        {
          PbFolder sf = Subfolders[Subfolders.Count - 1];
          return sf.LastFolderItem;
        }
        else
        {
          return this;
        }
      }
    }
    #endregion

    #region DATA
    /// <summary>
    /// Lists this folder's block in master-collection order: the folder, then each subfolder's
    /// block recursively, then the direct registrations. The capacity is only a starting estimate,
    /// and the list grows past it if needed.
    /// </summary>
    internal List<IPbItem> GetItemList()
    {
      List<IPbItem> items = new List<IPbItem>(1 + this.Registrations.Count + this.Subfolders.Count * 4);

      items.Add(this);

      foreach (PbFolder subfolder in this.Subfolders)
        items.AddRange(subfolder.GetItemList());

      foreach (PbRegistration registration in this.Registrations)
        items.Add(registration);

      return items;
    }

    /// <summary>
    /// Deletes the current subfolder and all its subitems from the storage
    /// </summary>
    public void Delete()
    {
      // The store call needs ParentGuid and ParentIndex, so it must run before this folder's store
      // object leaves the parent's mSubfolders; after that removal the index lookup throws
      // ArgumentException.
      PbFolder parent = (PbFolder)this.Parent;

      //pbclr wants to delete so let it
      if (!_pbHelper._pbclr.DeleteSubfolder(this.ParentGuid, this.ParentIndex))
        throw new Exception("pbclr-del-fol");

      //Pb object remove
      parent.PbClrFolder.mSubfolders.Remove(this.PbClrFolder);
      parent.Subfolders.Remove(this);
      parent.Children.Remove(this);

      _pbHelper._moveToFolderOps.Remove(this.MoveToFolderOp);
      _masterCollection.Remove(this);

      // Each subfolder's whole block leaves the master list, its folders the move-to-folder menu.
      foreach (PbFolder sf in this.Subfolders)
        foreach (IPbItem item in sf.GetItemList())
        {
          _masterCollection.Remove((Item)item);
          if (item is PbFolder)
            _pbHelper._moveToFolderOps.Remove(((PbFolder)item).MoveToFolderOp);
        }

      // Direct registrations follow the subfolder blocks in the master collection and are removed
      // last.
      foreach (PbRegistration reg in this.Registrations)
        _masterCollection.Remove(reg);
    }

    /// <summary>
    /// Returns false and changes nothing when ProcessValidationResult rejects the name; typedName
    /// keeps what was typed, while newName may come back adjusted by the store. Throws if the store
    /// rename fails.
    /// </summary>
    public bool Rename(string newName, InPlaceEditBox ipe)
    {
      PbFolder parent = (PbFolder)this.Parent;

      //validate
      string typedName = newName;
      ValidationResult valResult = _pbHelper._pbclr.GetValidSubfolderName(parent.PbClrFolder.mGuid, this.PbClrFolder.mName, ref newName);

      if (!PbHelper.ProcessValidationResult(valResult, ipe, typedName, newName))
        return false;

      //process the change
      if (!_pbHelper._pbclr.RenameSubfolder(this.ParentGuid, this.ParentIndex, newName))
        throw new Exception("pbclr-ren-fol");

      //update UI, pbclr does not notify ui about changes
      this.Name = newName;
      ((PasswordBankClr.RegistrationFolder)parent.PbClrFolder.mSubfolders[(int)this.ParentIndex]).mName = newName;
      this.MoveToFolderOp.Title = newName;
      // Removing and reinserting the operation at its own index keeps the menu order while the
      // list records a change for the new title.
      int index = _pbHelper._moveToFolderOps.IndexOf(this.MoveToFolderOp);
      _pbHelper._moveToFolderOps.RemoveAt(index);
      _pbHelper._moveToFolderOps.Insert(index, this.MoveToFolderOp);

      ipe.Text = newName;

      return true;
    }
    #endregion

    #region CORE
    /// <summary>
    /// Clones this folder and all subitems withot the context of this folder into folder inside the context of this folder
    /// </summary>
    public bool Clone(PasswordBank pwdPank)
    {
      // Creates a sibling under the same parent with a store-validated name, then copies this
      // folder's direct registrations into it one by one through registration.Clone.
      PbFolder parent = (PbFolder)this.Parent;

      //get a valid name
      string newName = this.PbClrFolder.mName;
      // The result is not checked; only the possibly adjusted newName is used.
      _pbHelper._pbclr.GetValidSubfolderName(parent.PbClrFolder.mGuid, "", ref newName);

      //create empty folder
      PbFolder clone = parent.CreateFolder(newName);

      int allowedRegs = this.Registrations.Count;

      //clone registrations
      foreach (PbRegistration registration in this.Registrations)
        if (!registration.Clone(pwdPank, clone))
        {
          // After a failed copy, an empty clone is deleted again, while a clone that already
          // received registrations is kept; either way false is returned.
          if ((allowedRegs > 0) && (clone.Registrations.Count == 0))
            clone.Delete();
          return false;
        }

      //DONE
      return true;
    }
    #endregion

    #region LEGACY
    /// <summary>
    /// Detaches the registration from the store object's list, this folder and the master
    /// collection, without calling the store.
    /// </summary>
    public void DeleteRegistration(PbRegistration registration)
    {
      this.PbClrFolder.mRegistrations.Remove(registration.PbClrRegistration);
      this.Registrations.Remove(registration);
      this.Children.Remove(registration);
      _masterCollection.Remove(registration);
    }

    /// <summary>
    /// Adopts a registration from elsewhere by repointing its parent and master collection, storing
    /// it under a validated name, and appending it to the end of this folder's block.
    /// </summary>
    public void AddRegistration(PbRegistration registration)
    {
      //add to PbFolder
      registration.Parent = this;
      registration._masterCollection = _masterCollection;

      //get valid name
      string newName = registration.PbClrRegistration.mName;
      _pbHelper._pbclr.GetValidRegistrationName(this.PbClrFolder.mGuid, "", ref newName);
      registration.PbClrRegistration.mName = newName;

      //put it in
      if (!_pbHelper._pbclr.AddRegistration(this.PbClrFolder.mGuid, registration.PbClrRegistration))
        throw new Exception("pbclr-add-reg");

      this.PbClrFolder.mRegistrations.Add(registration.PbClrRegistration);

      //add to the end of the folder 
      int index = 1 + _masterCollection.IndexOf(this.LastFolderItem);
      // The insertion index was taken before this Add. Afterwards LastFolderItem would be the new
      // registration itself, which is not yet in the master collection, so IndexOf would return
      // -1.
      this.Registrations.Add(registration);
      this.Children.Add(registration);

      //put it in the DataItems
      _masterCollection.Insert(index, registration);

      // Update runs only when the store changed the name, so the item shows the stored name.
      if (registration.Name != newName)
        registration.Update(registration.PbClrRegistration);
    }

    /// <summary>
    /// Accepts only a folder with no subfolders and throws otherwise. The folder and its
    /// registrations go into the master collection right after the last subfolder block, ahead of
    /// this folder's own registrations.
    /// </summary>
    public void AddFolder(PbFolder folder)
    {
      //add to PbFolder
      folder.Parent = this;
      folder.RefreshLevels();
      folder._masterCollection = _masterCollection;

      //Currently allow only for folders with no subfolders
      if (folder.Subfolders.Count > 0)
        throw new Exception("nest-fol");

      //validate name
      string newName = folder.PbClrFolder.mName;
      _pbHelper._pbclr.GetValidSubfolderName(PbClrFolder.mGuid, "", ref newName);
      folder.PbClrFolder.mName = newName;

      if (!_pbHelper._pbclr.AddSubfolder(this.PbClrFolder.mGuid, folder.PbClrFolder))
        throw new Exception("pbclr-add-fol");

      PbClrFolder.mSubfolders.Add(folder.PbClrFolder);

      // Taken before Subfolders.Add, so it points just past the current last subfolder's block.
      int index = 1 + _masterCollection.IndexOf(this.LastSubfolderItem);

      // Children lists subfolders first, so index Subfolders.Count places the folder after its
      // sibling folders and before the registrations.
      this.Children.Insert(Subfolders.Count, folder);
      this.Subfolders.Add(folder);

      //put the folder and its registrations in the DataItems
      _masterCollection.Insert(index++, folder);

      foreach (PbRegistration registration in folder.Registrations)
      {
        registration._masterCollection = _masterCollection;
        _masterCollection.Insert(index++, registration);
      }

      if (folder.Name != newName)
        folder.Name = newName;

      int moveToFolderOpIndex = _pbHelper._moveToFolderOps.IndexOf(this.MoveToFolderOp);
      // The new folder's menu entry goes directly after this folder's entry.
      _pbHelper._moveToFolderOps.Insert(moveToFolderOpIndex + 1, folder.MoveToFolderOp);
    }

    /// <summary>
    /// Linear search by GUID; throws ArgumentException when the subfolder is not a direct child.
    /// </summary>
    public uint GetPbClrSubfolderIndex(PasswordBankClr.RegistrationFolder subfolder)
    {
      uint i = 0;

      foreach (PasswordBankClr.RegistrationFolder pbclrSubfolder in _pbclrFolder.mSubfolders)
      {
        if (pbclrSubfolder.mGuid == subfolder.mGuid) return i;
        i++;
      }

      throw new ArgumentException("no-subf");
    }

    public uint GetPbClrRegistrationIndex(PasswordBankClr.Registration registration)
    {
      uint i = 0;

      foreach (PasswordBankClr.Registration pbclrRegistration in _pbclrFolder.mRegistrations)
      {
        if (pbclrRegistration.mGuid == registration.mGuid) return i;
        i++;
      }

      throw new ArgumentException("no-reg");
    }

    /// <summary>
    /// newIndex refers to the list after removal, so the item ends at newIndex: moving index 1 to 3
    /// in [a, b, c, d] gives [a, c, d, b].
    /// </summary>
    public void MoveInArrayList(ArrayList list, int oldIndex, int newIndex)
    {
      object item = list[oldIndex];
      list.RemoveAt(oldIndex);
      list.Insert(newIndex, item);
    }

    public void RefreshFavIcons()
    {
      foreach (PbFolder sf in this.Subfolders)
        sf.RefreshFavIcons();
      foreach (PbRegistration r in this.Registrations)
        r.RefreshFavIcon();
    }
    #endregion

    #region ACTIONS
    /// <summary>
    /// Has the store create the folder under this one, then inserts it after the last subfolder
    /// block in the master collection as AddFolder does, but appends its menu entry at the end of
    /// the operation list.
    /// </summary>
    public PbFolder CreateFolder(string name)
    {
      PbFolder parentPbFolder = this;

      string newName = name;
      _pbHelper._pbclr.GetValidSubfolderName(parentPbFolder.PbClrFolder.mGuid, "", ref newName);

      PasswordBankClr.RegistrationFolder newFolder = _pbHelper._pbclr.CreateSubfolder(parentPbFolder.PbClrFolder.mGuid, newName);

      PbFolder folder = new PbFolder(_pbHelper, _masterCollection, newFolder, parentPbFolder, parentPbFolder.Level + 1);

      // Computed before the new folder joins Subfolders.
      int index = 1 + _masterCollection.IndexOf(this.LastSubfolderItem);
      parentPbFolder.Children.Insert(parentPbFolder.Subfolders.Count, folder);
      parentPbFolder.Subfolders.Add(folder);
      parentPbFolder.PbClrFolder.mSubfolders.Add(newFolder);

      _pbHelper._moveToFolderOps.Add(folder.MoveToFolderOp);

      _masterCollection.Insert(index, folder);

      return folder;
    }

    public void Move(bool up)
    {
      // Moving the first folder up gives -1, and the last one down Count; Move(int) refuses both.
      Move((int)this.ParentIndex + (up ? -1 : 1));
    }

    /// <summary>
    /// Reorders this folder among its siblings in the store, the three in-memory lists, the menu
    /// and the master collection. Throws IndexOutOfRangeException for a target outside the
    /// siblings, and a plain Exception if the view and store indices disagree or the store refuses
    /// the move.
    /// </summary>
    public void Move(int targetIndex)
    {
      int sourceIndex = (int)this.ParentIndex;

      if (sourceIndex == targetIndex)
        return;

      PbFolder parentPbFolder = (PbFolder)this.Parent;

      if (targetIndex < 0 || targetIndex >= parentPbFolder.Subfolders.Count)
        throw new IndexOutOfRangeException();

      PbFolder targetFolder = parentPbFolder.Subfolders[targetIndex];

      if (sourceIndex != parentPbFolder.PbClrFolder.mSubfolders.IndexOf(this.PbClrFolder))
        throw new Exception("pb-index-mism");

      if (!_pbHelper._pbclr.MoveSubfolder(this.ParentGuid, (uint)sourceIndex, (uint)targetIndex))
        throw new Exception("pbclr-mov-fol");

      //calculate shift in MasterCollection
      int shift = 0;
      // shift is the number of master-collection slots this block must travel: the sum of the
      // block sizes of every sibling it passes, each block being the sibling plus
      // GetTotalSubItems(true, true). Moving from 0 to 2 past siblings with 2 and 0 sub-items
      // gives (1 + 2) + (1 + 0) = +4.
      int coef = Math.Sign(targetIndex - sourceIndex);
      for (int i = 1; i <= Math.Abs(targetIndex - sourceIndex); i++)
      {
        PbFolder sibling = parentPbFolder.Subfolders[sourceIndex + coef * i];
        shift += 1 + sibling.GetTotalSubItems(true, true);
      }
      shift *= coef;

      //update PB
      parentPbFolder.Subfolders.Move(sourceIndex, targetIndex);
      // Because Children holds subfolders first, sibling indices are also Children indices.
      parentPbFolder.Children.Move(sourceIndex, targetIndex);
      MoveInArrayList(parentPbFolder.PbClrFolder.mSubfolders, sourceIndex, targetIndex);

      //update MoveToMenu a bit differently, because this module adds more operations than just the folders
      int opIndex = GetMoveToFolderOpIndex();
      // Offsets the menu entry by the same number of sibling positions.
      _pbHelper._moveToFolderOps.Move(opIndex, opIndex + targetIndex - sourceIndex);

      //update MasterCollection (mainly Notify() in UI)
      ShiftInMasterCollection(this.GetItemList(), shift);
    }

    private void ShiftInMasterCollection(List<IPbItem> items, int shift)
    {
      //sort the items to avoid jumping over itself
      items.Sort(new PasswordBank.IndexComparer(shift < 0));

      foreach (IPbItem item in items)
      {
        // Each index is looked up again because every Move changes the positions of the items
        // between its source and target.
        int index = _masterCollection.IndexOf((Item)item);
        _masterCollection.Move(index, index + shift);
      }
    }

    /// <summary>
    /// At the first or last position the computed index falls out of range, and the overload throws
    /// IndexOutOfRangeException.
    /// </summary>
    public void MoveRegistration(bool up, PbRegistration registration)
    {
      MoveRegistration(Registrations.IndexOf(registration) + (up ? -1 : 1), registration);
    }

    public void MoveRegistration(int newIndex, PbRegistration registration)
    {
      int oldIndex = Registrations.IndexOf(registration);

      if (oldIndex != this.PbClrFolder.mRegistrations.IndexOf(registration.PbClrRegistration))
        throw new Exception("pb-index-mism");

      if (newIndex < 0 || newIndex >= Registrations.Count)
        throw new IndexOutOfRangeException();

      if (oldIndex == newIndex)
        return;

      Registrations.Move(oldIndex, newIndex);
      // Registrations follow the subfolders in Children, hence the Subfolders.Count offset.
      Children.Move(oldIndex + Subfolders.Count, newIndex + Subfolders.Count);
      MoveInArrayList(PbClrFolder.mRegistrations, oldIndex, newIndex);

      //update MasterCollection (mainly Notify() in UI)
      int index = _masterCollection.IndexOf(registration);
      // This folder's registrations sit next to each other at the end of its block, so the item
      // moves by the same distance: an item at master index 10 moved from 0 to 2 lands at 12.
      _masterCollection.Move(index, index + newIndex - oldIndex);
    }
    #endregion

    #region GETTERS
    public int GetIndex()
    {
      return _masterCollection.IndexOf(this);
    }
    /// <summary>
    /// Linear search of the shared operation list by TargetId; throws when no entry points to this
    /// folder.
    /// </summary>
    public int GetMoveToFolderOpIndex()
    {
      int i = 0;

      foreach (EnhancedListBoxOperation op in _pbHelper._moveToFolderOps)
      {
        if (op.TargetId == this.Id)
          return i;

        ++i;
      }

      throw new Exception("no-fold-op");
    }
    #endregion

    #region LEGACY - OLD X-TREE
    public void MoveToFolder(PbFolder folder)
    {
      throw new NotSupportedException();
    }
    #endregion

    #region PERSISTANCE
    protected override string GetXmlTagName()
    {
      return "Folder";
    }

    protected override Dictionary<string, string> GetXmlAttributes()
    {
      Dictionary<string, string> attrs = base.GetXmlAttributes();

      // Dictionary.Add throws if the base attributes already contain a GUID key.
      attrs.Add("GUID", this.PbClrFolder.mGuid);

      return attrs;
    }
    #endregion
    #region EXPERIMENTAL
    /// <summary>
    /// Counts registrations of the given type in this folder and all nested subfolders.
    /// </summary>
    public int GetRegistrationsCount(RegType type)
    {
      int count = 0;

      foreach (PbRegistration r in this.Registrations)
        if (r.PbClrRegistration.mType == type)
          count++;

      foreach (PbFolder sf in this.Subfolders)
        count += sf.GetRegistrationsCount(type);

      return count;
    }

    /// <summary>
    /// Depth-first search that checks this folder's own registrations before descending into
    /// subfolders; returns the first GUID match, or null.
    /// </summary>
    public PbRegistration FindRegistration(string id)
    {
      foreach (PbRegistration r in this.Registrations)
        if (r.PbClrRegistration.mGuid.Equals(id))
          return r;

      foreach (PbFolder sf in this.Subfolders)
      {
        PbRegistration p = sf.FindRegistration(id);
        if (p != null)
          return p;
      }

      return null;
    }

    public void ClearIcons()
    {
      foreach (PbRegistration r in this.Registrations)
        r.ClearIcon();
      foreach (PbFolder sf in this.Subfolders)
        sf.ClearIcons();
    }
    #endregion
  }
}
