/*
 * Wraps password bank folders and registrations in a tree of ControlCenter.Stuff nodes, keeps each
 * node bound to current data objects, and exports any subtree as XML. A folder node builds its
 * whole subtree when constructed, so one call on a root folder mirrors the full hierarchy. When a
 * node's child list changes, the handler climbs to the tree root and re-binds every node, matched
 * by GUID, to a fresh root folder read from the shared static _pbclr. That static must be assigned
 * before any child list changes, since the handler dereferences it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Xml;
using System.Windows.Media.Imaging;

namespace PasswordBankAsm
{
    public class PbStuff : ControlCenter.Stuff
    {
        /// <summary>
        /// Set by the registration constructor for leaf nodes; folder nodes keep it null and use
        /// _folder instead.
        /// </summary>
        public PasswordBankClr.Registration _registration = null;
        public PasswordBankClr.RegistrationFolder _folder = null;
        /// <summary>
        /// Shared by every node; OnMoreStuffChanged reads the current root folder from it.
        /// </summary>
        public static PasswordBankClr.PbClr _pbclr = null;


        // Constructors are used to populate the PbStuff instances representing the data.
        public PbStuff(PasswordBankClr.Registration registration)
        : base(registration.mName)
        {
            // The icon is chosen by runtime type: a WebRegistration gets Web.ico from the skin
            // path, any other registration gets Dialog.ico.
            this.Icon = new BitmapImage(
                new Uri( 
                    ControlCenter.Skin.GetSkinPath() +
                        (registration is PasswordBankClr.WebRegistration ?  "/Web.ico" : "/Dialog.ico")));
            _registration = registration;
        }
        
        
        /// <summary>
        /// Recursive: each subfolder becomes a container node that builds its own children in turn,
        /// so the node tree mirrors the folder tree.
        /// </summary>
        public PbStuff(PasswordBankClr.RegistrationFolder folder)
        : base(folder.mName)
        {
            IsContainer = true;
            Icon = VistaBridge.UI.StockIcons.Folder;
            
            // Subfolders are added before registrations, so MoreStuff lists child folders first,
            // in data order.
            foreach (var subfold in folder.mSubfolders)
                base.MoreStuff.Add(new PbStuff(subfold));
            
            foreach (var reg in folder.mRegistrations)
                base.MoreStuff.Add(new PbStuff(reg));
            
            // Assigned last, so IsCreated stays false for this node while its child list is being
            // filled.
            _folder = folder;
        }

        /// <summary>
        /// True once a constructor has stored its data object; RefreshPbClr returns early while it
        /// is false.
        /// </summary>
        protected bool IsCreated()
        {
            return _folder != null || _registration != null;
        }

        /// <summary>
        /// Re-binds this folder node and all its descendants to new data objects without rebuilding
        /// nodes. Each container child is matched by GUID against folder.mSubfolders, each leaf
        /// against folder.mRegistrations; unmatched nodes keep their old objects, and new data
        /// items get no node.
        /// </summary>
        public void RefreshPbClr(PasswordBankClr.RegistrationFolder folder)
        {
            if (!IsCreated())
                return;

            // Throws on a leaf node, or when the GUIDs differ and the new one is non-empty; a
            // zero-length new GUID skips the match check.
            if ( !IsContainer ||  ( _folder.mGuid != folder.mGuid && folder.mGuid.Length > 0 ) )
                throw new Exception("bad-call");
            
            foreach (PbStuff val in MoreStuff)
            {
                if (val.IsContainer)
                {
                    // Je child ist ein Folder. 
                    foreach (PasswordBankClr.RegistrationFolder childFolder in folder.mSubfolders)
                    {
                        // Example: a child node whose folder GUID equals one entry in
                        // folder.mSubfolders is refreshed from that entry and recurses into its
                        // own children.
                        if (childFolder.mGuid == val._folder.mGuid)
                            val.RefreshPbClr(childFolder);
                    }
                }
                else
                {
                    foreach (PasswordBankClr.Registration reg in folder.mRegistrations)
                    {
                        if (reg.mGuid == val._registration.mGuid)
                            val.RefreshPbClr(reg);
                    }
                }
            }
            // Replaced only after all children have been re-bound.
            _folder = folder;
        }
        
        /// <summary>
        /// Leaf counterpart: the node must not be a container and the GUID must match exactly, or
        /// it throws.
        /// </summary>
        private void RefreshPbClr(PasswordBankClr.Registration registration)
        {
            if ( IsContainer || _registration.mGuid != registration.mGuid )
               throw new Exception("bad-call");

            _registration = registration;
        }


        /// <summary>
        /// Any change to one node's child list re-syncs the entire tree, not just this subtree.
        /// </summary>
        protected override void OnMoreStuffChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Refresh the PbClr objects to reflect the set membership...

            base.OnMoreStuffChanged(sender, e);

            // navigate to the stuff tree root and refresh it from the data base
            PbStuff root = this;
            // Each Parent is cast to PbStuff, so a parent of another Stuff type makes the cast
            // throw.
            while (root.Parent != null)
                root = (PbStuff)root.Parent;
            
            // Runs after the base handler, so the collection change is processed before the
            // re-bind.
            root.RefreshPbClr(_pbclr.GetRootFolder());
        }

        /// <summary>
        /// Appends one element for this node under parentElem: a Folder element holding its
        /// children recursively, or a Registration element with its settings, a type-specific data
        /// element and its fields. Numbers and booleans are written with ToString.
        /// </summary>
        public void XmlExport(XmlDocument doc, XmlElement parentElem)
        {
            XmlElement elem = doc.CreateElement(IsContainer ? "Folder" : "Registration");
            elem.SetAttribute("Name", Name);
            // The GUID comes from whichever data object this node holds.
            elem.SetAttribute("GUID", IsContainer ? _folder.mGuid : _registration.mGuid);

            if (IsContainer)
            {
                // now output the child elements
                foreach(PbStuff childStuff in MoreStuff)
                    childStuff.XmlExport(doc, elem);
            }
            else
            {
                // is a registration
                elem.SetAttribute("Class", _registration.mClass);
                elem.SetAttribute("AutoSubmit", _registration.mAutoSubmit.ToString());
                elem.SetAttribute("IsLaunchable", _registration.mIsLaunchable.ToString());
                elem.SetAttribute("IsInBiomenu", _registration.mIsVisible.ToString());
                elem.SetAttribute("Flags", _registration.mFlags.ToString());
                elem.SetAttribute("SubmitElementId", _registration.mSubmitElementId);
                elem.SetAttribute("SubmitX", _registration.mSubmitX.ToString());
                elem.SetAttribute("SubmitY", _registration.mSubmitY.ToString());

                // Any registration that is not a WebRegistration is cast to DlgRegistration, and
                // that cast throws for other types.
                if (_registration is PasswordBankClr.WebRegistration)
                {
                    XmlElement subElem = doc.CreateElement("WebRegistrationData");
                    var reg = (PasswordBankClr.WebRegistration)_registration;
                    subElem.SetAttribute("FormName", reg.mFormName);
                    subElem.SetAttribute("FrameURL", reg.mFrameUrl);
                    subElem.SetAttribute("FrameSetURL", reg.mFrameSetUrl);
                    subElem.SetAttribute("FrameNumber", reg.mFrameNumber.ToString());
                    subElem.SetAttribute("FrameUsage", reg.mUrl.ToString());
                    subElem.SetAttribute("Browser", reg.mBrowser);
                    elem.AppendChild(subElem);
                }
                else
                {
                    XmlElement subElem = doc.CreateElement("DialogRegistrationData");
                    var reg = (PasswordBankClr.DlgRegistration)_registration;
                    subElem.SetAttribute("Caption", reg.mCaption);
                    subElem.SetAttribute("Style", reg.mStyle.ToString());
                    subElem.SetAttribute("StyleEx", reg.mExStyle.ToString());
                    subElem.SetAttribute("Width", reg.mWidth.ToString());
                    subElem.SetAttribute("Height", reg.mHeight.ToString());
                    elem.AppendChild(subElem);
                }
                
                // Fields
                XmlElement fieldsElem = doc.CreateElement("Fields");
                
                foreach (PasswordBankClr.RegistrationField field in _registration.mFields)
                {
                    XmlElement fieldElem = doc.CreateElement("Field");
                    fieldElem.SetAttribute("Name", field.mFieldName);
                    fieldElem.SetAttribute("Text", field.mFieldText);
                    fieldElem.SetAttribute("Checked", field.mChecked.ToString());
                    fieldElem.SetAttribute("FieldType", field.mFieldType.ToString());
                    // Cast to uint before formatting, so a value of -1 stored as a signed 32-bit
                    // number is written as 4294967295.
                    fieldElem.SetAttribute("CustomFieldId", ((uint)field.mCustomFieldId).ToString());
                    fieldElem.SetAttribute("FillType", field.mFillType.ToString());
                    
                    // As with registrations, any field that is not a WebField is cast to DlgField.
                    if (field is PasswordBankClr.WebField)
                    {
                        XmlElement webFieldElem = doc.CreateElement("WebFieldData");
                        var webField = (PasswordBankClr.WebField)field;
                        XmlElement optFieldElem = doc.CreateElement("Options");
                        
                        foreach (PasswordBankClr.WebOptionElement option in webField.mOptions)
                        {
                            XmlElement optElem = doc.CreateElement("Option");
                            optElem.SetAttribute("Name", option.mName);
                            optElem.SetAttribute("Text", option.mText);
                            optElem.SetAttribute("IsSelected", option.mSelected.ToString());
                            optFieldElem.AppendChild(optElem);
                        }
                        
                        // The Options element is always built but appended only when non-empty, so
                        // a web field without options gets an empty WebFieldData element.
                        if (webField.mOptions.Count > 0)
                            webFieldElem.AppendChild(optFieldElem);

                        fieldElem.AppendChild(webFieldElem);
                    }
                    else
                    {
                        XmlElement dlgFieldElem = doc.CreateElement("DialogFieldData");
                        var dlgField = (PasswordBankClr.DlgField)field;
                        dlgFieldElem.SetAttribute("DlgCode", dlgField.mDlgCode.ToString());
                        
                        XmlElement rectElem = doc.CreateElement("Rect");
                        var rect = dlgField.mRect;
                        rectElem.SetAttribute("Left", rect.Left.ToString());
                        rectElem.SetAttribute("Top", rect.Top.ToString());
                        rectElem.SetAttribute("Width", rect.Width.ToString());
                        rectElem.SetAttribute("Height", rect.Height.ToString());
                        dlgFieldElem.AppendChild(rectElem);
                        
                        XmlElement selItemsElem = doc.CreateElement("SelectedItems");
                        
                        foreach (uint item in dlgField.mSelectedItems)
                        {
                            XmlElement selItemElem = doc.CreateElement("SelectedItem");
                            selItemElem.SetAttribute("Index", item.ToString());
                            selItemsElem.AppendChild(selItemElem);
                        }
                        
                        // Same rule as Options: SelectedItems is omitted when the field has no
                        // selected indices.
                        if (dlgField.mSelectedItems.Count > 0)
                            dlgFieldElem.AppendChild(selItemsElem);

                        fieldElem.AppendChild(dlgFieldElem);
                    }
                    fieldsElem.AppendChild(fieldElem);
                }

                // Fields is omitted for a registration with no fields.
                if (_registration.mFields.Count > 0)
                    elem.AppendChild(fieldsElem);

            } // end registration
            // Attached to the parent last, once its content is complete.
            parentElem.AppendChild(elem);
        }
        
        /// <summary>
        /// Returns this node followed by its descendants in depth-first pre-order. The node equal
        /// to ommitRoot is included but its descendants are skipped. Example: root R with children
        /// F (children a, b) and c, called on R with F, gives R, F, c; passing null lists every
        /// node.
        /// </summary>
        public ArrayList /* of PbStuff */ GetLinearizedTree(PbStuff ommitRoot)
        {
            ArrayList res = new ArrayList();
            res.Add(this);
            if ( this == ommitRoot )
                return res;
                
            foreach (PbStuff childStuff in MoreStuff)
                res.AddRange(childStuff.GetLinearizedTree(ommitRoot));

            return res;
        }
    }
}
