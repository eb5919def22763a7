// Stands in for the central CribMaster employee and security tables (ValviVik.CribMaster.Data): EMPLOYEE,
// EMPLOYEECRIB, VEMPLOYEEPERMISSIONS, FUNCTIONNAMES and SITEPROFILE on the "Base" store.
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Csla.WORMapper;

namespace ValviVik.CribMaster.Data
{
    public enum ExtSecurityType
    {
        Station = 1
    }

    public enum SiteCribAccessOptions : byte
    {
        CribAccess = 1
    }

    public class EMPLOYEE : WORMapperBusinessBase<EMPLOYEE>
    {
        [Flags]
        public enum AccessOptions : byte
        {
            WithDeclared = 1
        }

        /// <summary>Gives the id of the employee the caller works for when nobody is logged in.</summary>
        public static Func<string> CurrentUserIDProvider { get; set; }

        [Key]
        public string Id { get; set; }
        public string BadgeNumber { get; set; }
        public string EmployeeLocalID { get; set; }
        public string EmployeeSiteID { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Name { get; set; }
        public string AccessCode { get; set; }
        public string DefaultLocale { get; set; }
        public string Supervisor { get; set; }
        public string EmployeePassword { get; set; }
        public string EmployeeEMailAddress { get; set; }
        public byte? EmployeeFODControl { get; set; }
        public bool? LoginDisabled { get; set; }
        public byte? EmployeeInactive { get; set; }
        public byte? EmployeeAccessLevel { get; set; }
        public DateTime? PasswordExpiration { get; set; }
        public string User1 { get; set; }
        public string User2 { get; set; }
        public string User3 { get; set; }
        public string User4 { get; set; }
        public string User5 { get; set; }
        public string User6 { get; set; }

        public IEnumerable<ToolBag> Toolbag
        {
            get { return ToolBag.GetReadOnlyList("EMPLOYEEID = {0}", "ToolBagNo", Id); }
        }

        /// <summary>permission is "FunctionGroup:FunctionName": granted globally, or crib-scoped in one of the cribs.</summary>
        public bool HasPermission(string permission, List<int> cribs)
        {
            return cribs.Any(crib => HasPermission(permission, crib));
        }

        public bool HasPermission(string permission, int crib)
        {
            string[] parts = permission.Split(new[] { ':' }, 2);
            FunctionNames function = FunctionNames.GetFirst("FUNCTIONGRPNAME = {0} AND FUNCTIONNAME = {1}", "", parts[0].Trim(), parts.Length > 1 ? parts[1].Trim() : string.Empty);
            if (function == null) return false;
            return VEMPLOYEEPERMISSIONS.Count("EMPLOYEEID = {0} AND FUNCTIONID = {1} AND (SCOPETYPE = 0 OR EXISTS(SELECT * FROM EMPLOYEECRIB WHERE EMPLOYEECRIB.EMPLOYEEID = VEMPLOYEEPERMISSIONS.EMPLOYEEID AND EMPLOYEECRIB.CRIB = {2}))",
                Id, function.FunctionId, crib) > 0;
        }

        public bool HasVendingAccess(int crib)
        {
            return EmployeeCrib.Count("EMPLOYEEID = {0} AND CRIB = {1}", Id, crib) > 0;
        }

        public void AddCrib(short crib)
        {
            EmployeeCrib employeeCrib = EmployeeCrib.Create();
            employeeCrib.EmployeeID = Id;
            employeeCrib.Crib = crib;
            employeeCrib.Save();
        }

        public void AddExtPermission(int functionId, ExtSecurityType scope)
        {
            VEMPLOYEEPERMISSIONS permission = VEMPLOYEEPERMISSIONS.Create();
            permission.EmployeeID = Id;
            permission.FunctionID = functionId;
            permission.ScopeType = (int)scope;
            permission.Save();
        }

        public override string ToString()
        {
            return Id;
        }
    }

    public class EmployeeCrib : WORMapperBusinessBase<EmployeeCrib>
    {
        [Key]
        public int Id { get; set; }
        public string EmployeeID { get; set; }
        public short Crib { get; set; }
        public byte? CribAccessOption { get; set; }
    }

    /// <summary>
    /// The employees' function permissions (the server's view VEMPLOYEEPERMISSIONS, kept here as a table).
    /// ScopeType 0 = everywhere, 1 = in the cribs of the employee's EMPLOYEECRIB rows.
    /// </summary>
    public class VEMPLOYEEPERMISSIONS : WORMapperBusinessBase<VEMPLOYEEPERMISSIONS>
    {
        /// <summary>Not called ID: the server's SQL correlates "EMPLOYEEID=ID" with the outer EMPLOYEE row.</summary>
        [Key]
        public int PermissionNo { get; set; }
        public string EmployeeID { get; set; }
        public int FunctionID { get; set; }
        public int ScopeType { get; set; }
    }

    public class FunctionNames : WORMapperBusinessBase<FunctionNames>
    {
        [Key]
        public int FunctionId { get; set; }
        public string FunctionGrpName { get; set; }
        public string FunctionName { get; set; }
    }

    public class SiteProfile : WORMapperBusinessBase<SiteProfile>
    {
        [Key]
        public string SiteID { get; set; }
        public string ParentSiteID { get; set; }
        public string SiteGroupID { get; set; }
        public byte? SiteCribAccessOption { get; set; }
        public bool? SiteInactive { get; set; }
    }
}
