// Stands in for CribMaster's user-field definitions (ValviVik.CribMaster.Data.Util.UserTableInfo/-List): the six
// user fields of a transaction, defined in the central GLOBALSETTINGS table (section "User1".."User6"), whose
// lookup values are the rows of the user tables USER1..USER6 (or EMPLOYEE, INVENTRY, STATION).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ValviVik.CribMaster.Data.Util
{
    public interface IUserTableData
    {
        string Id { get; }
        string Name { get; }
        string UserLocalID { get; }
        string UserSiteID { get; }
        bool? UserInactive { get; }
    }

    [Serializable]
    public class UserTableInfo
    {
        public enum context
        {
            Issue,
            Unit
        }

        public int TableNumber { get; set; }
        /// <summary>Name of the lookup table ("User1".."User6", "Employee", "Inventry", "Station"); empty = free text.</summary>
        public string Table { get; set; }
        public string DefaultValue { get; set; }
        public bool IsRestrictedItem { get; set; }
        /// <summary>The user field whose value cross-references this one through USERXREF; 0 = none.</summary>
        public int GetFromIDType { get; set; }
        public List<context> UsedIn { get; set; }

        public UserTableInfo()
        {
            UsedIn = new List<context>();
        }

        public bool IsTableEntry
        {
            get { return TableObjectType != null; }
        }

        public bool IsDependentItem
        {
            get { return GetFromIDType > 0; }
        }

        public Type TableObjectType
        {
            get
            {
                switch ((Table ?? string.Empty).ToUpperInvariant())
                {
                    case "USER1": return typeof(User1);
                    case "USER2": return typeof(User2);
                    case "USER3": return typeof(User3);
                    case "USER4": return typeof(User4);
                    case "USER5": return typeof(User5);
                    case "USER6": return typeof(User6);
                    case "EMPLOYEE": return typeof(EMPLOYEE);
                    case "INVENTRY": return typeof(INVENTRY);
                    case "STATION": return typeof(STATION);
                    default: return null;
                }
            }
        }

        public bool IsUsed(context ctx)
        {
            return UsedIn.Contains(ctx);
        }

        public bool IsUsed()
        {
            return UsedIn.Count > 0;
        }

        public object GetList(string where, string sort)
        {
            return TableObjectType.InvokeMember("GetReadOnlyList",
                BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy,
                null, null, new object[] { where, sort });
        }
    }

    [Serializable]
    public class UserTableInfoList : List<UserTableInfo>
    {
        /// <summary>
        /// Reads the definitions of the six user fields from the central settings.
        /// </summary>
        public static UserTableInfoList Fetch()
        {
            UserTableInfoList list = new UserTableInfoList();
            for (int i = 1; i <= 6; i++)
            {
                string section = "User" + i;
                UserTableInfo info = new UserTableInfo();
                info.TableNumber = i;
                info.Table = GlobalSettingsCache.Get(section, "Table", string.Empty);
                info.DefaultValue = GlobalSettingsCache.Get(section, "DefaultValue", string.Empty);
                info.IsRestrictedItem = GlobalSettingsCache.Get(section, "RestrictedItem", false);
                info.GetFromIDType = GlobalSettingsCache.Get(section, "GetFromIDType", 0);
                string usedIn = GlobalSettingsCache.Get(section, "UsedIn", string.Empty);
                foreach (string name in usedIn.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    info.UsedIn.Add((UserTableInfo.context)Enum.Parse(typeof(UserTableInfo.context), name.Trim(), true));
                }
                list.Add(info);
            }
            return list;
        }
    }
}
