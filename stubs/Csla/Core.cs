// Stands in for CSLA .NET 3.x Csla.Core.BusinessBase: the non-generic base of every business object
// (new/dirty/deleted state and the validation rules with their broken-rules collection).
using System;
using Csla.Validation;

namespace Csla.Core
{
    [Serializable]
    public abstract class BusinessBase
    {
        private ValidationRules _validationRules;
        private bool _isNew = true;
        private bool _isDirty = true;
        private bool _isDeleted;

        protected ValidationRules ValidationRules
        {
            get
            {
                if (_validationRules == null)
                {
                    _validationRules = new ValidationRules(this);
                    // This stub runs AddBusinessRules for each instance on its first use of
                    // ValidationRules, whereas CSLA runs AddBusinessRules once per type and shares
                    // those rules among all instances of that type.
                    AddBusinessRules();
                }
                return _validationRules;
            }
        }

        protected virtual void AddBusinessRules()
        {
        }

        public virtual BrokenRulesCollection BrokenRulesCollection
        {
            get { return ValidationRules.BrokenRules; }
        }

        public virtual bool IsValid
        {
            get { return IsSelfValid; }
        }

        public bool IsSelfValid
        {
            get { return BrokenRulesCollection.ErrorCount == 0; }
        }

        public virtual bool IsNew
        {
            get { return _isNew; }
        }

        public virtual bool IsDeleted
        {
            get { return _isDeleted; }
        }

        public virtual bool IsDirty
        {
            get { return _isDirty || _isNew || _isDeleted; }
        }

        public virtual bool IsSavable
        {
            get { return IsDirty && IsValid; }
        }

        protected internal void MarkNew()
        {
            _isNew = true;
            _isDeleted = false;
            _isDirty = true;
        }

        protected internal void MarkOld()
        {
            _isNew = false;
            _isDirty = false;
        }

        /// <summary>
        /// This stub's MarkDirty only sets the flag, whereas CSLA's MarkDirty also raises a
        /// property-changed notification for bound controls.
        /// </summary>
        protected void MarkDirty()
        {
            _isDirty = true;
        }

        protected void MarkDeleted()
        {
            _isDeleted = true;
        }

        internal string ValidationMessage()
        {
            return "Object is not valid and can not be saved: " + BrokenRulesCollection;
        }
    }
}
