/*
 * Holds the inputs and rules for a password change: user ID, old, new and confirmation passwords,
 * plus the length limits and flags that shape validation. Callers get an instance from Create,
 * which goes through the data portal to DataPortal_Create; that fills in defaults and runs every
 * rule once so the object starts with its broken rules already listed. After that, each change to
 * a registered property re-runs the rules on that property and on the properties linked to it.
 * Rule failures appear as broken-rule descriptions taken from resource strings, and IsValid
 * reports only this object's own rules.
 */
using System;
using ValviVik.CribMaster.Data.Util;
using Csla;
using Csla.Validation;
using Csla.WORMapper;
using log4net;

namespace ValviVik.ATR.BOL
{
    [Serializable()]
    public class PasswordChanger : TransactionableObject<PasswordChanger>
    {
        #region Business Rules

        /// <summary>
        /// Rules with no priority argument run at the default priority of 0, so on NewPasswd the
        /// length checks run before the priority 3 check that the new password differs from the
        /// old. Because a failing rule sets StopProcessing, a new password that is too short
        /// reports only the length message and the comparison with the old password is skipped.
        /// </summary>
        protected override void AddBusinessRules()
        {
            base.AddBusinessRules();

            ValidationRules.AddRule<PasswordChanger>
                (VerifyOldPasswordCheck, "OldPasswd");
            ValidationRules.AddRule<PasswordChanger>
                (MinPasswdCheck, "NewPasswd");
            ValidationRules.AddRule<PasswordChanger>
                (MaxPasswdCheck, "NewPasswd");
            ValidationRules.AddRule<PasswordChanger>
                (NewPasswdIsDifferentCheck, "NewPasswd", 3);
            ValidationRules.AddRule<PasswordChanger>
                (NewPasswdMatchCheck, "VerificationPasswd", 5);
            // The third argument makes each link two-way: editing NewPasswd also re-checks
            // VerificationPasswd, and editing OldPasswd also re-checks NewPasswd, so the match and
            // difference messages stay current whichever field the user changes last.
            ValidationRules.AddDependentProperty("VerificationPasswd",
                "NewPasswd", true);
            ValidationRules.AddDependentProperty("NewPasswd",
                "OldPasswd", true);
        }

        /// <summary>
        /// Runs only when VerifyOldPassword is set; otherwise it passes, so a caller that does not
        /// need the old password can leave OldPasswd empty.
        /// </summary>
        protected static bool VerifyOldPasswordCheck(PasswordChanger target,
            RuleArgs e)
        {
            bool result = true;
            if (target.VerifyOldPassword)
            {
                // The typed OldPasswd is checked against the employee's stored password; if no
                // employee is found for UserID, the null-conditional passes null as the stored
                // value.
                if (!ATRPasswordManager.ValidatePassword(target.UserID,
                    target.OldPasswd, Data.Employee.Get(target.UserID)?.EmployeePassword))
                {
                    e.Description = string.Format(
                        ValviVik.CribMaster.BOL.Properties.Resources.IDS_MSG_MATCHFAILEDOLD);
                    e.StopProcessing = true;
                    result = false;
                }
                else
                {
                    e.StopProcessing = false;
                }
            }
            else
            {
                e.StopProcessing = false;
            }
            return result;
        }

        /// <summary>
        /// Skipped when MinPasswordLength is 0 or less. An empty NewPasswd is also skipped unless
        /// RequirePassword is set. Example: with a minimum of 6, "abc" has length 3, fails, and the
        /// message is formatted with 6; with RequirePassword true, "" has length 0 and fails too.
        /// </summary>
        protected static bool MinPasswdCheck(PasswordChanger target, RuleArgs e)
        {
            bool result = true;
            if (target.MinPasswordLength > 0)
            {
                if ((!string.IsNullOrEmpty(target.NewPasswd)) ||
                    (target.RequirePassword))
                {
                    if ((target.NewPasswd.Length < target.MinPasswordLength))
                    {
                        e.Description = string.Format(
                            ValviVik.CribMaster.BOL.Properties.Resources.IDS_MSG_MINIMUMPASSWORDLENGTH,
                            target.MinPasswordLength);
                        e.StopProcessing = true;
                        result = false;
                    }
                    else
                        e.StopProcessing = false;
                }
                else
                    e.StopProcessing = false;
            }
            else
                e.StopProcessing = false;

            return result;
        }

        /// <summary>
        /// Skipped when MaxPasswordLength is 0 or less or NewPasswd is empty. With the default
        /// limit of 32, a 33-character password fails and the message is formatted with 32.
        /// </summary>
        protected static bool MaxPasswdCheck(PasswordChanger target, RuleArgs e)
        {
            bool result = true;
            if (target.MaxPasswordLength > 0)
            {
                if (!string.IsNullOrEmpty(target.NewPasswd))
                {
                    if ((target.NewPasswd.Length > target.MaxPasswordLength))
                    {
                        e.Description = string.Format(
                            ValviVik.CribMaster.BOL.Properties.Resources.IDS_MSG_MAXIMUMPASSWORDLENGTH,
                            target.MaxPasswordLength);
                        e.StopProcessing = true;
                        result = false;
                    }
                    else
                        e.StopProcessing = false;
                }
                else
                    e.StopProcessing = false;
            }
            else
                e.StopProcessing = false;

            return result;
        }

        /// <summary>
        /// Uses C# string inequality, which is ordinal and case-sensitive, so "Abc" and "abc" fail,
        /// and so do a null NewPasswd and an empty VerificationPasswd.
        /// </summary>
        protected static bool NewPasswdMatchCheck(PasswordChanger target,
            RuleArgs e)
        {
            bool result = true;
            if (target.NewPasswd != target.VerificationPasswd)
            {
                e.Description = string.Format(
                    ValviVik.CribMaster.BOL.Properties.Resources.IDS_MSG_MATCHFAILEDNEW);
                e.StopProcessing = true;
                result = false;
            }
            else
            {
                e.StopProcessing = false;
            }
            return result;
        }

        /// <summary>
        /// The result of ValidatePassword is inverted: if the new password validates against
        /// OldPasswd, the two are treated as the same and the rule fails.
        /// </summary>
        protected static bool NewPasswdIsDifferentCheck(PasswordChanger target,
            RuleArgs e)
        {
            bool result = true;
            if (ATRPasswordManager.ValidatePassword(target.UserID,
                target.NewPasswd, target.OldPasswd))
            {
                e.Description = string.Format(
                    ValviVik.CribMaster.BOL.Properties.Resources.IDS_MSG_NEWPASSWORDMUSTBEDIFFERENT);
                e.StopProcessing = true;
                result = false;
            }
            else
            {
                e.StopProcessing = false;
            }
            return result;
        }

        /// <summary>
        /// A minimum of 0 turns off MinPasswdCheck. VerifyOldPassword is not set here, so it stays
        /// false until a caller sets it.
        /// </summary>
        protected void InitValues()
        {
            _instructionText = ValviVik.CribMaster.BOL.Properties.Resources.
                IDS_PLEASECONFIRMTHEOLDPASSWORDIFNECESSARYANDVERIFYTHENEWPASSWORD;
            _requirePassword = true;
            _minPasswordLength = 0;
            _maxPasswordLength = 32;
        }

        #endregion

        #region Factory Methods

        /// <summary>
        /// The constructor is protected, so instances come from Create through the data portal.
        /// DisableIEditableObject is set on that base-class member here.
        /// </summary>
        protected PasswordChanger()
        {
            /* require use of factory methods */
            DisableIEditableObject = true;
        }

        protected override void DataPortal_Create()
        {
            InitValues();

            // Runs every rule against the defaults, so a new object starts out invalid if a rule
            // fails on empty input, for example MinPasswdCheck when a minimum is set.
            ValidationRules.CheckRules();
        }

        /// <summary>
        /// Uses IsSelfValid, so only this object's own broken rules decide validity.
        /// </summary>
        public override bool IsValid
        {
            get { return IsSelfValid; }
        }

        public static PasswordChanger Create()
        {
            return DataPortal.Create<PasswordChanger>();
        }
        #endregion

        #region Members

        /// <summary>
        /// These settings are plain fields, not registered properties, so their setters do not go
        /// through SetProperty. Changing one does not by itself re-run the rules; the new value
        /// takes effect the next time the affected properties are checked.
        /// </summary>
        private bool _verifyOldPassword;
        private bool _requirePassword;
        private int _minPasswordLength;
        private int _maxPasswordLength;
        private string _instructionText;

        public bool VerifyOldPassword
        {
            get { return _verifyOldPassword; }
            set { _verifyOldPassword = value; }
        }

        public bool RequirePassword
        {
            get { return _requirePassword; }
            set { _requirePassword = value; }
        }

        public int MinPasswordLength
        {
            get { return _minPasswordLength; }
            set { _minPasswordLength = value; }
        }

        public int MaxPasswordLength
        {
            get { return _maxPasswordLength; }
            set { _maxPasswordLength = value; }
        }

        public string InstructionText
        {
            get { return _instructionText; }
            set { _instructionText = value; }
        }

        private static PropertyInfo<string> UserIDProperty =
            RegisterProperty<string>(new PropertyInfo<string>("UserID"));
        public string UserID
        {
            get
            {
                return this.GetProperty<string>(UserIDProperty);
            }
            set
            {
                this.SetProperty<string>(UserIDProperty, value);
            }
        }

        private static PropertyInfo<string> OldPasswdProperty =
            RegisterProperty<string>(new PropertyInfo<string>("OldPasswd"));
        public string OldPasswd
        {
            get
            {
                return this.GetProperty<string>(OldPasswdProperty);
            }
            set
            {
                this.SetProperty<string>(OldPasswdProperty, value);
            }
        }

        private static PropertyInfo<string> NewPasswdProperty =
            RegisterProperty<string>(new PropertyInfo<string>("NewPasswd"));
        public string NewPasswd
        {
            get
            {
                return this.GetProperty<string>(NewPasswdProperty);
            }
            set
            {
                this.SetProperty<string>(NewPasswdProperty, value);
            }
        }

        private static PropertyInfo<string> VerificationPasswdProperty =
            RegisterProperty<string>(new PropertyInfo<string>
            ("VerificationPasswd"));
        public string VerificationPasswd
        {
            get
            {
                return this.GetProperty<string>(VerificationPasswdProperty);
            }
            set
            {
                this.SetProperty<string>(VerificationPasswdProperty, value);
            }
        }

        /// <summary>
        /// None of the rules above reads this flag; it only passes a value through this object to
        /// whatever code handles the change.
        /// </summary>
        private static PropertyInfo<bool> ExpirePasswordImmediatelyProperty =
            RegisterProperty<bool>(new PropertyInfo<bool>
            ("ExpirePasswordImmediately"));
        public bool ExpirePasswordImmediately
        {
            get
            {
                return this.GetProperty<bool>(ExpirePasswordImmediatelyProperty);
            }
            set
            {
                this.SetProperty<bool>(ExpirePasswordImmediatelyProperty, value);
            }
        }

        #endregion
    }
}
