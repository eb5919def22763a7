/*
 * Permits every operation without checks: no password is required, every employee and password
 * pair is valid, and the user table list is empty.
 */
using System;


namespace ValviVik.ATR.BOL
{
    public class DummyEngine : ITransactionEngine
    {
        public bool IsPasswordRequired
        {
            get { return false; }
        }

        public bool IsEmployeeValid(string employeeID)
        {
            return true;
        }

        public bool IsEmployeeValid(string employeeID, string password)
        {
            return true;
        }

        public ValviVik.CribMaster.Data.Util.UserTableInfoList GetUserTableInfo()
        {
            // A new, empty list is returned on each call.
            return new ValviVik.CribMaster.Data.Util.UserTableInfoList();
        }

        public bool IsValidUser1(string entry)
        {
            // Any caller that validates user fields through this engine gets NotSupportedException
            // from all six checks.
            throw new NotSupportedException();
        }

        public bool IsValidUser2(string entry)
        {
            throw new NotSupportedException();
        }

        public bool IsValidUser3(string entry)
        {
            throw new NotSupportedException();
        }

        public bool IsValidUser4(string entry)
        {
            throw new NotSupportedException();
        }

        public bool IsValidUser5(string entry)
        {
            throw new NotSupportedException();
        }

        public bool IsValidUser6(string entry)
        {
            throw new NotSupportedException();
        }
    }
}
