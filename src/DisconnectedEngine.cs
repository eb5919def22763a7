/*
 * Answers login and user-field validation questions from the locally stored Data tables. Employees
 * are matched first by ID and then by badge number. The password check uses the matched record's
 * ID and its stored password.
 */
using System.Windows.Forms;


namespace ValviVik.ATR.BOL
{
    public class DisconnectedEngine : ITransactionEngine
    {
        public bool IsPasswordRequired
        {
            get 
            {
                return Properties.Settings.Default.UsePassword;
            }
        }

        public bool IsEmployeeValid(string employeeID)
        {
            bool result = Data.Employee.Exists(employeeID);

            // Falls back to a badge number lookup when no employee has this value as its ID.
            if (!result)
            {
                result = Data.Employee.GetFirst("BADGENUMBER={0}", string.Empty, employeeID) != null;
            }

            return result;
        }

        public bool IsEmployeeValid(string employeeID, string password)
        {
            Data.Employee emp = Data.Employee.Get(employeeID) ?? Data.Employee.GetFirst("BADGENUMBER={0}", string.Empty, employeeID);

            if (emp == null)
                return false;

            // Passes the record's own ID, not the entered value, so a login by badge number is
            // validated against the employee's ID.
            return ATRPasswordManager.ValidatePassword(emp.Id, password, emp.EmployeePassword);
        }

        public ValviVik.CribMaster.Data.Util.UserTableInfoList GetUserTableInfo()
        {
            return Data.BinaryImage.GetUserTableInfo();
        }

        /// <summary>
        /// Each user-field check is a plain existence test in the matching local table.
        /// </summary>
        public bool IsValidUser1(string entry)
        {
            return Data.User1.Exists(entry);
        }

        public bool IsValidUser2(string entry)
        {
            return Data.User2.Exists(entry);
        }

        public bool IsValidUser3(string entry)
        {
            return Data.User3.Exists(entry);
        }

        public bool IsValidUser4(string entry)
        {
            return Data.User4.Exists(entry);
        }

        public bool IsValidUser5(string entry)
        {
            return Data.User5.Exists(entry);
        }

        public bool IsValidUser6(string entry)
        {
            return Data.User6.Exists(entry);
        }
    }
}
