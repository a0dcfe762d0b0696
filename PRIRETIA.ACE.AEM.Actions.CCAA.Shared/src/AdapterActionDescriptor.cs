/*
 * Describes an action that belongs to an adapter within a caste. The base action name is the
 * adapter name, a dot and the action name, so "Mixer" and "Mute" give "Mixer.Mute", while
 * DisplayName keeps only "Mute".
 */
using System;

using PRIRETIA.ACE.NEWAEM.Foundation;

namespace PRIRETIA.ACE.AEM.Actions.CCAA.Shared
{
    [Serializable]
    public class AdapterActionDescriptor : CasteActionDescriptor
    {
        string AdapterName_;
        public string AdapterName
        {
            get { return AdapterName_; }
        }
        string DisplayName_;
        public string DisplayName
        {
            get { return DisplayName_; }
        }
        /// <summary>
        /// Files the action under the "Adapter Actions" group, and the three-string base
        /// constructor leaves Visible true.
        /// </summary>
        public AdapterActionDescriptor(string casteName, string adapterName, string actionName)
            : base(casteName, "Adapter Actions", adapterName + "." + actionName)
        {
            AdapterName_ = adapterName;
            DisplayName_ = actionName;
        }
        public AdapterActionDescriptor(string casteName, string adapterName, string sinkName, string actionName)
            : base(casteName, sinkName, adapterName + "." + actionName)
        {
            AdapterName_ = adapterName;
            DisplayName_ = actionName;
        }
    }
}
