using System;
using ValviVik.ATR.Data;
using ValviVik.CribMaster.Data.Util;
namespace ValviVik.ATR.BOL
{
    /// <summary>
    /// Contract for one transaction type: employee checks, its user-field properties and one entry
    /// check per user field.
    /// </summary>
    public   interface ITransactionEngine
    {
        /// <summary>
        /// True if this transaction type requires a password
        /// </summary>
        Boolean IsPasswordRequired { get; }

        /// <summary>
        /// Is the employee ID a valid value?
        /// </summary>
        Boolean IsEmployeeValid(string employeeID);

        /// <summary>
        /// Overload that also takes a password, for types where IsPasswordRequired is true.
        /// </summary>
        Boolean IsEmployeeValid(string employeeID, string password);

        /// <summary>
        /// Return a properties list for the transaction
        /// </summary>
        UserTableInfoList GetUserTableInfo();

        /// <summary>
        /// One check per user field, numbered 1 to 6, each given the raw entry text.
        /// </summary>
        Boolean IsValidUser1(string entry);
        Boolean IsValidUser2(string entry);
        Boolean IsValidUser3(string entry);
        Boolean IsValidUser4(string entry);
        Boolean IsValidUser5(string entry);
        Boolean IsValidUser6(string entry);
    
    }
}
