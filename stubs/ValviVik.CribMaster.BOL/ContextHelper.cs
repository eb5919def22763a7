// Stands in for the CribMaster server's BOL context and small managers (ValviVik.CribMaster.BOL): the current crib and
// application role, custom field labels, the server ping, bin count changes and the user session.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Csla.Validation;
using Csla.WORMapper;
using Mono.Data.Sqlite;
using ValviVik.CribMaster.Data;
using ValviVik.CribMaster.Util;

namespace ValviVik.CribMaster.BOL
{
    public static class ContextHelper
    {
        public enum ApplicationRoleType
        {
            CribMaster,
            ATRLite
        }

        private static readonly CustomFieldManager _customFieldManager = new CustomFieldManager();

        public static int CurrentCrib { get; set; }

        public static ApplicationRoleType ApplicationRole { get; set; }

        public static CustomFieldManager CustomFieldManager
        {
            get { return _customFieldManager; }
        }
    }

    /// <summary>The labels of the columns (custom fields included) from the central DATADICTIONARY table.</summary>
    public class CustomFieldManager
    {
        private List<DataDictionary> _fields;

        public bool IsInitialized
        {
            get { return _fields != null; }
        }

        public void Initialize(SchemaCategory category)
        {
            _fields = DataDictionary.GetReadOnlyList("", "TABLENAME, COLUMNNAME").ToList();
        }

        public List<DataDictionary> GetFieldList(string table)
        {
            if (!IsInitialized)
                Initialize(SchemaCategory.Invalid);
            return _fields.Where(f => string.Equals(f.TableName, table, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        public static DataDictionary GetFieldEntry(List<DataDictionary> list, string fieldName)
        {
            return list.FirstOrDefault(f => string.Equals(f.ColumnName, fieldName, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>Checks that the central "Base" store can be reached (and, if asked, queried).</summary>
    public static class ServerPingCommand
    {
        public static bool Ping(bool reachDatabase)
        {
            try
            {
                if (reachDatabase)
                    return SQLCommandScalarParamsEx<int>.ExecuteScalar("SELECT 1") == 1;
                string connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["Base"].ConnectionString;
                return File.Exists(new SqliteConnectionStringBuilder(connectionString).DataSource);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    [Flags]
    public enum CountFlags
    {
        None = 0,
        Counting = 1,
        DoUsageAdjustment = 2
    }

    /// <summary>
    /// A count or adjustment of a central bin: STATION.Save() stores NewBinQuantity; a TRANS row records the change.
    /// </summary>
    public class BinQuantityChanger : Csla.BusinessBase<BinQuantityChanger>
    {
        private STATION _station;
        private int _newBinQuantity;

        public static BinQuantityChanger Create(STATION station)
        {
            var changer = new BinQuantityChanger();
            changer._station = station;
            changer._newBinQuantity = station.BinQuantity.GetValueOrDefault();
            changer.ValidationRules.CheckRules();
            return changer;
        }

        public string EmployeeId { get; set; }

        public CountFlags CountOptions { get; set; }

        public int? LotNo { get; set; }

        public int NewBinQuantity
        {
            get { return _newBinQuantity; }
            set
            {
                _newBinQuantity = value;
                ValidationRules.CheckRules("NewBinQuantity");
            }
        }

        protected override void AddBusinessRules()
        {
            ValidationRules.AddRule<BinQuantityChanger>(NotNegative, "NewBinQuantity");
            ValidationRules.AddRule<BinQuantityChanger>(WithinCapacity, "NewBinQuantity");
        }

        private static bool NotNegative(BinQuantityChanger target, RuleArgs e)
        {
            e.Description = string.Format("The quantity of bin {0} can not be less than zero.", target._station.CribBin);
            return target.NewBinQuantity >= 0;
        }

        private static bool WithinCapacity(BinQuantityChanger target, RuleArgs e)
        {
            e.Severity = RuleSeverity.Warning;
            e.Description = string.Format("The quantity {0} exceeds the capacity {1} of bin {2}.", target.NewBinQuantity, target._station.BinCapacity, target._station.CribBin);
            return !target._station.BinCapacity.HasValue || target.NewBinQuantity <= target._station.BinCapacity.Value;
        }

        /// <summary>Writes the TRANS row of the change; called by the station's Save().</summary>
        public void Apply(STATION station)
        {
            int difference = NewBinQuantity - station.BinQuantity.GetValueOrDefault();
            TRANS trans = TRANS.Create();
            trans.TransDate = DateTimeHelper.Now;
            trans.TypeDescription = (CountOptions & CountFlags.Counting) != 0 ? "COUNT" : "ADJUST";
            trans.Crib = station.Crib;
            trans.CribBin = station.CribBin;
            trans.Item = station.Item;
            trans.Quantity = difference;
            trans.EmployeeID = EmployeeId;
            trans.LotNo = LotNo;
            trans.Save();
            station.BinQuantity = NewBinQuantity;
            if (LotNo.HasValue)
                station.StationLotNo = LotNo;
        }
    }

    /// <summary>The server-side user session.</summary>
    public class UserManager
    {
        private static readonly UserManager _global = new UserManager();

        public static UserManager Global
        {
            get { return _global; }
        }

        public void Logout()
        {
            WxUser.SecurityManager.Global.EmployeeCache.ClearCache();
        }
    }
}
