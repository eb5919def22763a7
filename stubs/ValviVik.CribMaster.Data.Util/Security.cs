// Stands in for CribMaster's data utilities (ValviVik.CribMaster.Data.Util): the per-employee security list of a
// function, custom item fields, the settings value interface shared by central options and local settings, and
// context flags.
using System.Collections.Generic;
using System.Linq;

namespace ValviVik.CribMaster.Data.Util
{
    public enum SecurityScope
    {
        NoScope = 0
    }

    public static class SecurityOptionsFetcher
    {
        public class SecurityOptions
        {
            public string EmpId { get; set; }
            public SecurityScope Scope { get; set; }
        }

        /// <summary>Every employee granted the function, with the scope of the grant (VEMPLOYEEPERMISSIONS).</summary>
        public static List<SecurityOptions> FetchEmpSecurityList(string functionGroup, string functionName)
        {
            FunctionNames function = FunctionNames.GetFirst("FUNCTIONGRPNAME = {0} AND FUNCTIONNAME = {1}", "", functionGroup, functionName);
            if (function == null) return new List<SecurityOptions>();
            return VEMPLOYEEPERMISSIONS.GetReadOnlyList("FUNCTIONID = {0}", "EMPLOYEEID", function.FunctionId)
                .Select(p => new SecurityOptions { EmpId = p.EmployeeID, Scope = (SecurityScope)p.ScopeType })
                .ToList();
        }
    }

    /// <summary>The value of a custom (user-defined) column of an item.</summary>
    public class CustomField
    {
        public CustomField(string fieldName, INVENTRY item)
        {
            Value = INVENTRY.GetField<string>(fieldName, item.ItemNumber);
        }

        public string Value { get; private set; }
    }

    /// <summary>A stored option or setting value, as a number or as text.</summary>
    public interface ISettingsValue
    {
        int? Int { get; }
        string String { get; }
    }

    /// <summary>A flag of the current context: the value the caller put in Csla.ApplicationContext.ClientContext, or default.</summary>
    public static class AutoLocalContext<T>
    {
        public static T GetCurrent(string key)
        {
            object value = Csla.ApplicationContext.ClientContext[key];
            return value is T ? (T)value : default(T);
        }
    }
}
