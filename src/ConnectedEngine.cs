/*
 * Answers employee and user-table validity questions by looking up records directly, for the
 * ITransactionEngine role. Password checks throw NotSupportedException, so callers must not use
 * IsPasswordRequired or the password overload on this engine. The six IsValidUserN methods share
 * one rule: an entry is valid only if its record exists and is not flagged inactive.
 */
using System;
using System.Collections.Generic;
using ValviVik.ATR.Data;
using ValviVik.CribMaster.Data;
using Csla.WORMapper;
using ValviVik.CribMaster.Data.Util;
using User1 = ValviVik.CribMaster.Data.User1;
using User2 = ValviVik.CribMaster.Data.User2;
using User3 = ValviVik.CribMaster.Data.User3;
using User4 = ValviVik.CribMaster.Data.User4;
using User5 = ValviVik.CribMaster.Data.User5;
using User6 = ValviVik.CribMaster.Data.User6;

namespace ValviVik.ATR.BOL
{
    ///<summary>
    /// Implements ITransactionEngine while ATRLite is connected to the server.
    ///</summary>
    public class ConnectedEngine : ITransactionEngine
    {
        #region ITransactionEngine Members

        bool ITransactionEngine.IsPasswordRequired
        {
            // Reading this property always throws.
            get { throw new NotSupportedException(); }
        }

        bool ITransactionEngine.IsEmployeeValid(string employeeID)
        {

            // Validity here means only that an EMPLOYEE record exists for the id. No password or
            // status is checked.
            return Csla.WORMapper.WORMapperBusinessBase<EMPLOYEE>.Exists(employeeID);

        }

        bool ITransactionEngine.IsEmployeeValid(string employeeID, string password)
        {
            throw new NotSupportedException();
        }


        #endregion

        public UserTableInfoList GetUserTableInfo()
        {
            return ValviVik.ATR.Data.BinaryImage.GetUserTableInfo();
        }

        #region USERXX Table Methods


        public bool IsValidUser1(string entry)
        {
            // A missing record gives false. A null UserInactive counts as active, so a record with
            // UserInactive null returns true and one with true returns false. User2 through User6
            // below apply the same rule to their own tables.
            User1 user = User1.Get(entry);
            if (user != null)
                return !user.UserInactive.GetValueOrDefault(false);
            return false;
        }

        public bool IsValidUser2(string entry)
        {
            User2 user = User2.Get(entry);
            if (user != null)
                return !user.UserInactive.GetValueOrDefault(false);
            return false;
        }


        public bool IsValidUser3(string entry)
        {
            User3 user = User3.Get(entry);
            if (user != null)
                return !user.UserInactive.GetValueOrDefault(false);
            return false;
        }


        public bool IsValidUser4(string entry)
        {
            User4 user = User4.Get(entry);
            if (user != null)
                return !user.UserInactive.GetValueOrDefault(false);
            return false;
        }


        public bool IsValidUser5(string entry)
        {
            User5 user = User5.Get(entry);
            if (user != null)
                return !user.UserInactive.GetValueOrDefault(false);
            return false;
        }


        public bool IsValidUser6(string entry)
        {
            User6 user = User6.Get(entry);
            if (user != null)
                return !user.UserInactive.GetValueOrDefault(false);
            return false;
        }
        #endregion

    }
}
