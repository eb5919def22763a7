// Stands in for the central CribMaster lookup tables (ValviVik.CribMaster.Data): USER1..USER6, USERXREF, CRIB,
// LINKEDFILES, KEYWORD, LINKEDKEYWORD, TOOLBAG, TOOLBAGDETAIL and DATADICTIONARY on the "Base" store.
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Csla.WORMapper;
using ValviVik.CribMaster.Data.Util;

namespace ValviVik.CribMaster.Data
{
    public enum SchemaCategory
    {
        Invalid = 0
    }

    /// <summary>The rows of one user-defined lookup table (USER1..USER6).</summary>
    public abstract class UserTable<T> : WORMapperBusinessBase<T>, IUserTableData
        where T : UserTable<T>
    {
        [Key]
        public string Id { get; set; }
        public string Name { get; set; }
        public string UserLocalID { get; set; }
        public string UserSiteID { get; set; }
        public bool? UserInactive { get; set; }
    }

    public class User1 : UserTable<User1>
    {
    }

    public class User2 : UserTable<User2>
    {
    }

    public class User3 : UserTable<User3>
    {
    }

    public class User4 : UserTable<User4>
    {
    }

    public class User5 : UserTable<User5>
    {
    }

    public class User6 : UserTable<User6>
    {
    }

    /// <summary>Cross reference: value ToID of user field ToIDType is allowed with value FromID of user field FromIDType.</summary>
    public class UserXRef : WORMapperBusinessBase<UserXRef>
    {
        /// <summary>Not called ID: the kiosk's SQL correlates "userxref.toid = id" with the outer user table row.</summary>
        [Key]
        public int UserXRefNo { get; set; }
        public string FromID { get; set; }
        public int FromIDType { get; set; }
        public string ToID { get; set; }
        public int ToIDType { get; set; }
    }

    public class Crib : WORMapperBusinessBase<Crib>
    {
        /// <summary>The crib number (column CRIB).</summary>
        [Key]
        public int CRIB { get; set; }
        public int CribType { get; set; }
        public int? DeviceCrib { get; set; }
        public string SiteID { get; set; }
        public string DeviceComputerName { get; set; }
        public byte? CribFODOption { get; set; }
        public int? User1 { get; set; }
        public int? User2 { get; set; }

        /// <summary>Records the machine type of a crib and, for a crib other than the device's own, the device crib.</summary>
        public static void SetCribType(int crib, int cribType, int defaultCrib)
        {
            Crib row = Get(crib);
            row.CribType = cribType;
            row.DeviceCrib = crib == defaultCrib ? (int?)null : defaultCrib;
            row.Save();
        }
    }

    public class LinkedFiles : WORMapperBusinessBase<LinkedFiles>
    {
        public enum TableTypes
        {
            Inventory = 0
        }

        [Key]
        public int Id { get; set; }
        public string KeyName { get; set; }
        public string FileName { get; set; }
        public int? TableType { get; set; }
        public string Description { get; set; }
    }

    public class Keyword : WORMapperBusinessBase<Keyword>
    {
        [Key]
        public int KeywordNo { get; set; }
        /// <summary>The keyword text (column KEYWORD).</summary>
        public string KeyWord { get; set; }
        public int? ObjectType { get; set; }
    }

    public class LinkedKeyword : WORMapperBusinessBase<LinkedKeyword>
    {
        [Key]
        public int LinkedKeywordNo { get; set; }
        public int KeywordNo { get; set; }
        public string KeyName { get; set; }
    }

    public class ToolBag : WORMapperBusinessBase<ToolBag>
    {
        [Key]
        public int ToolBagNo { get; set; }
        public string Description { get; set; }
        public string EmployeeID { get; set; }
        public string SiteID { get; set; }

        public IEnumerable<ToolBagDetail> ToolBagDetailList
        {
            get { return ToolBagDetail.GetReadOnlyList("TOOLBAGNO = {0}", "ToolBagDetailNo", ToolBagNo); }
        }
    }

    public class ToolBagDetail : WORMapperBusinessBase<ToolBagDetail>
    {
        [Key]
        public int ToolBagDetailNo { get; set; }
        public int ToolBagNo { get; set; }
        public string ItemNumber { get; set; }
        public int? Quantity { get; set; }
    }

    /// <summary>The labels of the columns of a table, custom fields included.</summary>
    public class DataDictionary : WORMapperBusinessBase<DataDictionary>
    {
        [Key]
        public int Id { get; set; }
        public string TableName { get; set; }
        public string ColumnName { get; set; }
        public string ColumnLabel { get; set; }
    }
}
