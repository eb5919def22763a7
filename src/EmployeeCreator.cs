/*
 * Creates a placeholder employee on the server for an unknown badge and copies it into the local
 * store. CreateEmployee runs only while connected. It saves a TEMP-named employee with a generated
 * AUTO ID, links it to each configured numeric crib, and then merges that record down. Any failure
 * marks the connection lost and yields null.
 */
using System;
using System.Collections.Generic;
using ValviVik.CribMaster.Data;
using ValviVik.ATR.Data;
using Csla.WORMapper;

namespace ValviVik.ATR.BOL
{
    public static class EmployeeCreator
    {
        public static Employee CreateEmployee(string badge)
        {
            Employee emp = null;

            if (ATRLiteManager.Connected)
            {
                try
                {
                    EMPLOYEE employee = EMPLOYEE.Create();
                    employee.Id = CreateNewEmployeeId();
                    employee.BadgeNumber = employee.EmployeeLocalID = badge;
                    employee.FirstName = "TEMP";
                    employee.LastName = "TEMP";
                    employee.EmployeeSiteID = DataDownloader.GetMySiteId();
                    employee = employee.Save();

                    foreach (string myCrib in Properties.Settings.Default.MyCribs)
                    {
                        int crib = -1;
                        // Crib entries that are not integers are skipped without error.
                        if (int.TryParse(myCrib, out crib))
                        {
                            EmployeeCrib ec = EmployeeCrib.Create();
                            ec.EmployeeID = employee.Id;
                            ec.Crib = (short)crib;
                            ec = ec.Save();
                        }
                    }

                    // Passes the new ID, which the lookup in MergeSingleEmployee matches against
                    // ID, local ID or badge number.
                    emp = MergeSingleEmployee(employee.Id);
                }
                catch (Exception ex)
                {
                    ATRLiteManager.SetDisconnected(ex);
                }
            }

            return emp;
        }

        internal static string CreateNewEmployeeId()
        {
            string newEmployeeID = "AUTO00000001";

            // Get highest existing employeeid
            SQLFilterBuilder sb = new SQLFilterBuilder();
            sb.AppendFormat("SELECT MAX(ID) FROM EMPLOYEE WHERE ID LIKE {0}",
                            string.Format("AUTO{0}", DatabaseHelper.LikeCharacter));

            System.Collections.Generic.List<object[]> rows = SQLDataListParams.Execute(sb);
            // Keeps AUTO00000001 when no AUTO ID exists or the maximum comes back empty.
            if (rows.Count > 0 && rows[0] != null && rows[0].Length > 0 && !string.IsNullOrEmpty((string)rows[0][0]))
            {
                // Drops the four-character AUTO prefix and increments the rest, so a maximum of
                // AUTO00000041 gives 41 and then AUTO00000042. If the digits don't parse, the
                // default stays.
                string idDigits = rows[0][0].ToString().Substring(4);

                int iNewEmployeeID = 1;

                if (int.TryParse(idDigits, out iNewEmployeeID))
                {
                    iNewEmployeeID++;
                    newEmployeeID = string.Format("AUTO{0:00000000}", iNewEmployeeID);
                }
            }

            return newEmployeeID;
        }

        public static Employee MergeSingleEmployee(string badge)
        {
            Employee result = null;

            DataDownloader.SQLEmployeeMerger merger = new DataDownloader.SQLEmployeeMerger(badge);
            // Returns null when the merger reports that the value is not mergable.
            if (merger.Mergable)
            {
                merger.DoMerge();

                result = Employee.GetFirst("ID = {0} OR EmployeeLocalID = {0} OR BADGENUMBER = {0}", string.Empty, badge);
            }

            return result;
        }
    }
}
