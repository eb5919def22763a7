/*
 * Answers permission questions for the current employee. The employee comes from SecurityManager
 * when it has one, otherwise it is loaded by the ID held in ATRLiteManager. Any failure to get the
 * employee ends in a negative answer, and errors thrown during lookups are passed to
 * ATRLiteManager.SetDisconnected. Permission strings use '+' to require every listed permission
 * and ',' to accept any one of them. The configured MyCribs list decides which cribs are checked.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using ValviVik.CribMaster.BOL;
using ValviVik.CribMaster.Data;
using ValviVik.CribMaster.BOL.WxUser;
using Csla.WORMapper;

namespace ValviVik.ATR.BOL
{
    public static class PermissionChecker
    {
        /// <summary>
        /// Returns false when not connected or when no employee can be found. Returns true when
        /// permissionList is null or empty. Otherwise the result follows the all-or-any rule across
        /// the cribs in MyCribs.
        /// </summary>
        public static bool CheckPermissions(string permissionList)
        {
            if (!ATRLiteManager.Connected) return false;

            // SecurityManager's employee is used first, and the load by ATRLiteManager's current
            // employee ID is only a fallback. A failed load marks the connection as lost but still
            // falls through to the null check.
            EMPLOYEE employee = SecurityManager.Global.CurrentEmployee;
            if (employee == null)
            {
                try
                {
                    employee = WORMapperBusinessBase<EMPLOYEE>.Get(ATRLiteManager.Global.CurrentEmployee);
                }
                catch (Exception ex)
                {
                    ATRLiteManager.SetDisconnected(ex);
                }
                if (employee == null)
                {
                    ATRLiteManager.Logger.ErrorFormat("Unable to check permissions: NO EMPLOYEE!");
                    return false;
                }
            }
            ATRLiteManager.Logger.DebugFormat("Checking permission {1} for Employee: {0}", employee, permissionList);

            if (!string.IsNullOrEmpty(permissionList))
            {
                String[] list;
                Boolean needAll;
                // Any '+' makes the whole string a must-have-all list, even if it also contains
                // commas. Example: "A+B,C" splits into "A" and "B,C", and "B,C" is checked as a
                // single permission name.
                if (permissionList.IndexOf('+') >= 0)
                {
                    list = permissionList.Split('+');
                    needAll = true;
                }
                else
                {
                    list = permissionList.Split(',');
                    needAll = false;
                }

                List<int> myCribs = new List<int>();
                // Every MyCribs entry must parse as an int. The whole list goes to one
                // HasPermission call per permission.
                foreach (String s in Properties.Settings.Default.MyCribs)
                {
                    myCribs.Add(Int32.Parse(s));
                }

                Boolean permitted = false;
                // With '+', the loop stops at the first missing permission, so permitted ends
                // false; it ends true only if every entry passed. With ',', it stops at the first
                // granted one. Example: "A,B" with A denied and B granted returns true. An
                // exception counts as denied.
                foreach (String perm in list)
                {
                    try
                    {
                        permitted = employee.HasPermission(perm, myCribs);
                    }
                    catch (Exception)
                    {
                        permitted = false;
                    }
                    if (permitted)
                    {
                        if (needAll) continue;
                        else break;
                    }
                    else
                    {
                        if (needAll) break;
                    }
                }
                return permitted;
            }
            else
                return true;
        }

        /// <summary>
        /// Returns the MyCribs cribs where the permission test passes, checking each crib on its
        /// own. An empty permissionList adds every crib. Unlike CheckPermissions, this method does
        /// not look at ATRLiteManager.Connected first.
        /// </summary>
        public static List<int> CheckAllCribsPermissions(string permissionList)
        {
            List<int> permittedCribs = new List<int>();

            EMPLOYEE employee;
            try
            {
                employee = SecurityManager.Global.CurrentEmployee;
            }
            catch (Exception ex)
            {
                ATRLiteManager.SetDisconnected(ex);
                employee = null;
            }
            if (employee == null)
            {
                try
                {
                    employee = WORMapperBusinessBase<EMPLOYEE>.Get(ATRLiteManager.Global.CurrentEmployee);
                }
                catch (Exception ex)
                {
                    ATRLiteManager.SetDisconnected(ex);
                }
                if (employee == null)
                {
                    ATRLiteManager.Logger.ErrorFormat("Unable to check permissions: NO EMPLOYEE!");
                    return permittedCribs;
                }
            }

            foreach (String myCrib in Properties.Settings.Default.MyCribs)
            {
                int crib = Int32.Parse(myCrib);

                ATRLiteManager.Logger.DebugFormat("CheckAllCribsPermissions - Checking permission {1} for Employee: {0} Crib {2}", employee, permissionList, myCrib);
                if (!string.IsNullOrEmpty(permissionList))
                {
                    String[] list;
                    Boolean needAll;
                    if (permissionList.IndexOf('+') >= 0)
                    {
                        list = permissionList.Split('+');
                        needAll = true;
                    }
                    else
                    {
                        list = permissionList.Split(',');
                        needAll = false;
                    }

                    Boolean permitted = false;
                    foreach (String perm in list)
                    {
                        try
                        {
                            permitted = employee.HasPermission(perm, crib);
                        }
                        catch (Exception ex)
                        {
                            ATRLiteManager.SetDisconnected(ex);
                            permittedCribs.Clear();
                            return permittedCribs;
                        }
                        if (permitted)
                        {
                            if (needAll) continue;
                            else break;
                        }
                        else
                        {
                            if (needAll) break;
                        }
                    }
                    // The same all-or-any rule as CheckPermissions decides permitted for this
                    // crib.
                    if (permitted) permittedCribs.Add(crib);
                }
                else
                    permittedCribs.Add(crib);
            }
            return permittedCribs;
        }

        /// <summary>
        /// The StopLoginOnDisconnect setting sets the fallback answer. If it is true, a lost
        /// connection, a missing employee or an error denies access; if it is false, each of these
        /// allows access.
        /// </summary>
        public static Boolean HasVendingAccess(int crib)
        {
            if (!ATRLiteManager.Connected)
                return !Properties.Settings.Default.StopLoginOnDisconnect;

            Boolean hasAccess = !Properties.Settings.Default.StopLoginOnDisconnect;
            try
            {
                EMPLOYEE employee;
                try
                {
                    employee = SecurityManager.Global.CurrentEmployee;
                }
                catch (Exception ex)
                {
                    ATRLiteManager.SetDisconnected(ex);
                    employee = null;
                }
                if (employee == null)
                {
                    try
                    {
                        employee = WORMapperBusinessBase<EMPLOYEE>.Get(ATRLiteManager.Global.CurrentEmployee);
                    }
                    catch (Exception ex)
                    {
                        ATRLiteManager.SetDisconnected(ex);
                    }
                    if (employee == null)
                    {
                        ATRLiteManager.Logger.ErrorFormat("Unable to check permissions: NO EMPLOYEE!");
                    }
                }

                // Only a found employee replaces the fallback with that employee's own vending
                // access for the crib.
                if (employee != null)
                    hasAccess = employee.HasVendingAccess(crib);
            }
            catch (Exception ex)
            {
                ATRLiteManager.SetDisconnected(ex);
            }
            return hasAccess;
        }

        /// <summary>
        /// The string has no '+' or ',', so it is checked as a single permission across the
        /// configured cribs.
        /// </summary>
        public static bool HasReturnAllAccess()
        {
            return CheckPermissions("TouchScreen:Return All Items");
        }
    }
}
