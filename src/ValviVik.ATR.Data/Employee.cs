/*
 * Holds the local copy of an employee, filled field by field from the central record by Create or
 * MatchInfo. CanAccessItem decides item access by a case-insensitive substring test on the
 * employee's access codes. The static CurrentEmployee is a single value shared by every caller in
 * the process.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Csla.WORMapper;
using CM = ValviVik.CribMaster.Data;

namespace ValviVik.ATR.Data
{
    /// <summary>
    /// An employee who may use the kiosk (local table EMPLOYEE), downloaded from the central EMPLOYEE table. Local
    /// changes carry an UpdateStatus other than Updated until the uploader sends them.
    /// </summary>
    public class Employee : WORMapperBusinessBase<Employee>, IPrimaryDescription
    {
        /// <summary>The id of the logged-in employee.</summary>
        public static string CurrentEmployee { get; set; }

        [Key]
        public string Id { get; set; }
        public string Name { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string BadgeNumber { get; set; }
        public string EmployeeLocalID { get; set; }
        public string EmployeePassword { get; set; }
        public string AccessCode { get; set; }
        public string DefaultLocale { get; set; }
        public string EmployeeEMailAddress { get; set; }
        public string EmployeeSiteID { get; set; }
        public string Supervisor { get; set; }
        public string User1 { get; set; }
        public string User2 { get; set; }
        public string User3 { get; set; }
        public string User4 { get; set; }
        public string User5 { get; set; }
        public string User6 { get; set; }
        public byte? AllowOptions { get; set; }
        public byte? EmployeeAccessLevel { get; set; }
        public byte? EmployeeFODControl { get; set; }
        public byte? EmployeeInactive { get; set; }
        public bool? LoginDisabled { get; set; }
        public DateTime? PasswordExpiration { get; set; }
        /// <summary>
        /// Compared with the uploader's status values; MatchInfo does not copy it, so a downloaded
        /// row keeps the value it already had.
        /// </summary>
        public byte? UpdateStatus { get; set; }

        /// <summary>The password (the EmployeePassword column).</summary>
        public string Password
        {
            // Read-only: a new password is set through EmployeePassword.
            get { return EmployeePassword; }
        }

        public string PrimaryDescription
        {
            get { return Name; }
        }

        /// <summary>
        /// True when the item needs no access code ("", "-") or the employee's access codes contain the item's code.
        /// </summary>
        public bool CanAccessItem(string itemAccessCode)
        {
            if (string.IsNullOrEmpty(itemAccessCode) || itemAccessCode == "-")
            {
                return true;
            }
            // A substring test that ignores case: with AccessCode "A1,TC", the item codes "tc" and
            // also "T" both match, while "B" does not. Without any access codes the employee can
            // reach only items that need none.
            return !string.IsNullOrEmpty(AccessCode) && AccessCode.IndexOf(itemAccessCode, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static Employee Create(CM.EMPLOYEE source)
        {
            Employee employee = Create();
            // A new local row gets the same field copy as an update of an existing one.
            MatchInfo(source, employee);
            return employee;
        }

        /// <summary>Copies the central employee into the local one.</summary>
        public static void MatchInfo(CM.EMPLOYEE source, Employee target)
        {
            // The local row's key becomes the central Id, so downloading the same employee again
            // addresses the same row.
            target.Id = source.Id;
            target.BadgeNumber = source.BadgeNumber;
            target.EmployeeFODControl = source.EmployeeFODControl;
            target.EmployeePassword = source.EmployeePassword;
            target.Name = source.Name;
            target.FirstName = source.FirstName;
            target.LastName = source.LastName;
            target.User1 = source.User1;
            target.User2 = source.User2;
            target.User3 = source.User3;
            target.User4 = source.User4;
            target.User5 = source.User5;
            target.User6 = source.User6;
            target.AccessCode = source.AccessCode;
            // An empty or null central local ID falls back to the Id: Id "E100" with no local ID
            // gives EmployeeLocalID "E100".
            target.EmployeeLocalID = string.IsNullOrEmpty(source.EmployeeLocalID) ? source.Id : source.EmployeeLocalID;
            target.EmployeeSiteID = source.EmployeeSiteID;
            target.DefaultLocale = source.DefaultLocale;
            target.PasswordExpiration = source.PasswordExpiration;
            target.Supervisor = source.Supervisor;
            target.LoginDisabled = source.LoginDisabled;
            target.EmployeeEMailAddress = source.EmployeeEMailAddress;
            target.EmployeeInactive = source.EmployeeInactive;
            // A null central level is stored as 0. AllowOptions is not copied by this method, so
            // it keeps the target's value.
            target.EmployeeAccessLevel = source.EmployeeAccessLevel ?? 0;
        }
    }
}
