// Stands in for CribMaster's per-crib options (ValviVik.CribMaster.Data.Options): the central CRIBOPTION table
// ("Base" store), read for download and written by the option change uploader.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Csla.WORMapper;
using ValviVik.CribMaster.Data.Util;

namespace ValviVik.CribMaster.Data.Options
{
    /// <summary>One option of a crib: OptionKey is the option name, or "name:cribType" for a crib-type option.</summary>
    public class CribOption : WORMapperBusinessBase<CribOption>
    {
        [Key]
        public int Id { get; set; }
        public int Crib { get; set; }
        public string OptionKey { get; set; }
        public int? IntValue { get; set; }
        public string StringValue { get; set; }
    }

    public class OptionValue : ISettingsValue
    {
        public string Key { get; set; }
        public int? Int { get; set; }
        public string String { get; set; }
    }

    public class OptionValueListForDownLoad : List<OptionValue>
    {
    }

    public class CribOptionsForDownload
    {
        public OptionValueListForDownLoad OptionValueList { get; private set; }

        public static CribOptionsForDownload Get(int crib)
        {
            OptionValueListForDownLoad list = new OptionValueListForDownLoad();
            list.AddRange(CribOption.GetReadOnlyList("CRIB = {0}", "OPTIONKEY", crib)
                .Select(o => new OptionValue { Key = o.OptionKey, Int = o.IntValue, String = o.StringValue }));
            return new CribOptionsForDownload { OptionValueList = list };
        }
    }

    public class OptionChange
    {
        public int Crib { get; set; }
        public int? CribType { get; set; }
        public string OptionName { get; set; }
        public object Value { get; set; }
    }

    public class OptionChangeUploader
    {
        public List<OptionChange> Changes { get; private set; }

        public static OptionChangeUploader Create()
        {
            return new OptionChangeUploader { Changes = new List<OptionChange>() };
        }

        public void AddOptionChange(OptionChange change)
        {
            Changes.Add(change);
        }

        /// <summary>Writes every change into the crib's options.</summary>
        public void Save()
        {
            foreach (OptionChange change in Changes)
            {
                string key = change.CribType == null ? change.OptionName : string.Format("{0}:{1}", change.OptionName, change.CribType.Value);
                CribOption option = CribOption.GetFirst("CRIB = {0} AND OPTIONKEY = {1}", "", change.Crib, key);
                if (option == null)
                {
                    option = CribOption.Create();
                    option.Crib = change.Crib;
                    option.OptionKey = key;
                }
                option.IntValue = null;
                option.StringValue = null;
                object value = change.Value;
                if (value is bool)
                    option.IntValue = (bool)value ? 1 : 0;
                else if (value is int || value is Enum)
                    option.IntValue = Convert.ToInt32(value);
                else if (value is StringCollection)
                    option.StringValue = string.Join(",", ((StringCollection)value).Cast<string>());
                else if (value != null)
                    option.StringValue = TypeDescriptor.GetConverter(value.GetType()).ConvertToString(value);
                option.Save();
            }
        }
    }
}
