namespace PRIRETIA.ACE.APM.Foundation
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// DTO for named profile adapter information.
    /// </summary>
    [Serializable]
    public class NamedProfileAdapterComposition
    {
        #region Private fields.

        /// <summary>
        /// The name of the caste to which the adapter belongs.
        /// </summary>
        private string CasteName_;

        /// <summary>
        /// The adapter's name that is generally NOT friendly (used for unique lookups).
        /// </summary>
        private string AdapterName_;

        /// <summary>
        /// The adapter's friendly name.
        /// </summary>
        private string FriendlyAdapterName_;

        /// <summary>
        /// The adapter's settings.
        /// </summary>
        private Dictionary<string, object> Aspects_ = new Dictionary<string, object>();

        #endregion

        public string CasteName
        {
            get
            {
                return this.CasteName_;
            }

            set
            {
                this.CasteName_ = value;
            }
        }

        /// <summary>
        /// Gets or sets the adapter name.
        /// </summary>
        public string AdapterName
        {
            get
            {
                return this.AdapterName_;
            }

            set
            {
                this.AdapterName_ = value;
            }
        }

        /// <summary>
        /// Gets or sets the adapter's friendly name.
        /// </summary>
        public string FriendlyName
        {
            get
            {
                return this.FriendlyAdapterName_;
            }

            set
            {
                this.FriendlyAdapterName_ = value;
            }
        }

        /// <summary>
        /// Gets or sets the adapter's aspects.
        /// </summary>
        public string[] Aspects
        {
            // Returns a new array of aspect names on each call, so changing it does not change
            // this adapter. Only keys are kept; the dictionary values are always null.
            get
            {
                string[] copiedAspects = new string[this.Aspects_.Count];
                int count = 0;

                foreach (string key in this.Aspects_.Keys)
                {
                    copiedAspects[count++] = key;
                }

                return copiedAspects;
            }

            set
            {
                // Setting null or an empty array leaves no aspects. Duplicate names in the input
                // collapse to one, and a null name throws.
                this.Aspects_.Clear();
                if (value != null)
                {
                    foreach (string key in value)
                    {
                        if (!this.Aspects_.ContainsKey(key))
                        {
                            this.Aspects_[key] = null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// NamedProfileAdapterComposition constructor.
        /// </summary>
        public NamedProfileAdapterComposition()
        {
            this.AdapterName_ = null;
            this.FriendlyAdapterName_ = null;
            this.CasteName_ = null;
            // Goes through the setter, so this clears the list that the field initialiser already
            // created and leaves it empty.
            this.Aspects = null;
        }

        /// <summary>
        /// NamedProfileAdapterComposition copy constructor.
        /// </summary>
        /// <param name="sourceComposition">See instance in question.</param>
        public NamedProfileAdapterComposition(NamedProfileAdapterComposition sourceComposition)
        {
            // Copies the strings as references. The aspects go through the getter and setter pair,
            // which builds a separate dictionary, so the two instances share no aspect state.
            this.AdapterName_ = sourceComposition.AdapterName_;
            this.FriendlyAdapterName_ = sourceComposition.FriendlyAdapterName_;
            this.CasteName_ = sourceComposition.CasteName_;
            this.Aspects = sourceComposition.Aspects;
        }

        /// <summary>
        /// Checks if the specified aspect is present on the current adapter.
        /// </summary>
        /// <param name="aspectName">Name of the aspect to check for (case-sensitive).</param>
        /// <returns>True if the aspect is present on the current adapter, otherwise false.</returns>
        public bool ContainsAspect(string aspectName)
        {
            return this.Aspects_.ContainsKey(aspectName);
        }

        /// <summary>
        /// Removes the specified aspect from the current adapter.
        /// </summary>
        /// <param name="aspectName">Name of the aspect to remove (case-sensitive).</param>
        /// <returns>True if successfully removed, false if the aspect was not present on the specified adapter.</returns>
        public bool RemoveAspect(string aspectName)
        {
            // Dictionary.Remove already returns whether the key was present; this checks first and
            // then removes. Matching is ordinal and case-sensitive, and a null name throws.
            bool aspectRemoved = this.Aspects_.ContainsKey(aspectName);
            if (aspectRemoved)
            {
                this.Aspects_.Remove(aspectName);
            }

            return aspectRemoved;
        }

        /// <summary>
        /// Adds the specified aspect name to the current adapter.
        /// </summary>
        /// <param name="aspectName">Name of the aspect to add (case-sensitive).</param>
        /// <returns>True if successfully added, false if the aspect is already contained within the current adapter.</returns>
        public bool AddAspect(string aspectName)
        {
            bool aspectAlreadyContained = this.Aspects_.ContainsKey(aspectName);
            if (!aspectAlreadyContained)
            {
                // Only the key matters; the value is always null. The return value lets callers
                // tell a new add from a duplicate.
                this.Aspects_[aspectName] = null;
            }

            return !aspectAlreadyContained;
        }
    }
}
