using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Csla.WORMapper;
using Csla.WORMapper.Util;
using CM = ValviVik.CribMaster.Data;

namespace ValviVik.ATR.Data
{
    /// <summary>A file linked to an item, bin or serial (local table LINKEDFILES); FileName is the local copy.</summary>
    public class LinkedFiles : WORMapperBusinessBase<LinkedFiles>
    {
        [Key]
        public int Id { get; set; }
        public string KeyName { get; set; }
        public string FileName { get; set; }
        public int? TableType { get; set; }

        /// <summary>The path of the linked file.</summary>
        public string LinkName
        {
            get { return FileName; }
        }

        /// <summary>The links that match the criteria, unsorted (callers pass the criteria's parameters right after it).</summary>
        public static WORMapperBusinessListBase<LinkedFiles> GetList(string criteria, params object[] parameters)
        {
            return WORMapperBusinessBase<LinkedFiles>.GetList(criteria, "", parameters);
        }
    }

    /// <summary>A search keyword of the items (local table KEYWORD), downloaded from the central KEYWORD table.</summary>
    public class Keyword : WORMapperBusinessBase<Keyword>
    {
        /// <summary>The keywords in memory.</summary>
        public static KeywordCache GlobalCache { get; set; }

        [Key]
        public int KeywordNo { get; set; }
        public string KeyWord { get; set; }
        public int? ObjectType { get; set; }

        public static Keyword Create(CM.Keyword source)
        {
            Keyword keyword = Create();
            keyword.KeywordNo = source.KeywordNo;
            MatchInfo(keyword, source);
            return keyword;
        }

        public static void MatchInfo(Keyword target, CM.Keyword source)
        {
            target.KeyWord = source.KeyWord;
            target.ObjectType = source.ObjectType;
        }
    }

    /// <summary>The keywords by KeywordNo, read when first used (LoadCache(true) reads them again).</summary>
    public class KeywordCache : AutoLoadObjectCache<Keyword, int>
    {
        protected override int GetKey(Keyword obj)
        {
            return obj.KeywordNo;
        }

        protected override IEnumerable<Keyword> LoadObjects()
        {
            return Keyword.GetReadOnlyList("", "KeywordNo");
        }
    }

    /// <summary>A keyword linked to an item (local table LINKEDKEYWORD).</summary>
    public class LinkedKeyword : WORMapperBusinessBase<LinkedKeyword>
    {
        [Key]
        public int LinkedKeywordNo { get; set; }
        public int KeywordNo { get; set; }
        public string KeyName { get; set; }

        public static LinkedKeyword Create(CM.LinkedKeyword source)
        {
            LinkedKeyword link = Create();
            link.LinkedKeywordNo = source.LinkedKeywordNo;
            MatchInfo(link, source);
            return link;
        }

        public static void MatchInfo(LinkedKeyword target, CM.LinkedKeyword source)
        {
            target.KeywordNo = source.KeywordNo;
            target.KeyName = source.KeyName;
        }
    }

    /// <summary>An employee's tool bag (local table TOOLBAG): items issued together.</summary>
    public class ToolBag : WORMapperBusinessBase<ToolBag>
    {
        [Key]
        public int ToolBagNo { get; set; }
        public string Description { get; set; }
        public string EmployeeID { get; set; }
        public string SiteID { get; set; }

        public IEnumerable<ToolBagDetail> ToolbagDetails
        {
            get { return ToolBagDetail.GetReadOnlyList("TOOLBAGNO = {0}", "ToolBagDetailNo", ToolBagNo); }
        }

        public static ToolBag Create(CM.ToolBag source)
        {
            ToolBag bag = Create();
            bag.ToolBagNo = source.ToolBagNo;
            MatchInfo(bag, source);
            return bag;
        }

        public static void MatchInfo(ToolBag target, CM.ToolBag source)
        {
            target.Description = source.Description;
            target.EmployeeID = source.EmployeeID;
            target.SiteID = source.SiteID;
        }

        /// <summary>Inserts or updates the local copy of the central tool bag.</summary>
        public static void MatchRecord(CM.ToolBag source)
        {
            ToolBag bag = Get(source.ToolBagNo);
            if (bag == null)
            {
                bag = Create(source);
            }
            else
            {
                MatchInfo(bag, source);
            }
            bag.Save();
        }
    }

    /// <summary>An item line of a tool bag (local table TOOLBAGDETAIL).</summary>
    public class ToolBagDetail : WORMapperBusinessBase<ToolBagDetail>
    {
        [Key]
        public int ToolBagDetailNo { get; set; }
        public int ToolBagNo { get; set; }
        public string ItemNumber { get; set; }
        public int? Quantity { get; set; }

        public static ToolBagDetail Create(CM.ToolBagDetail source)
        {
            ToolBagDetail detail = Create();
            detail.ToolBagDetailNo = source.ToolBagDetailNo;
            MatchInfo(detail, source);
            return detail;
        }

        public static void MatchInfo(ToolBagDetail target, CM.ToolBagDetail source)
        {
            target.ToolBagNo = source.ToolBagNo;
            target.ItemNumber = source.ItemNumber;
            target.Quantity = source.Quantity;
        }

        /// <summary>Inserts or updates the local copy of the central tool-bag line.</summary>
        public static void MatchRecord(CM.ToolBagDetail source)
        {
            ToolBagDetail detail = Get(source.ToolBagDetailNo);
            if (detail == null)
            {
                detail = Create(source);
            }
            else
            {
                MatchInfo(detail, source);
            }
            detail.Save();
        }
    }

    /// <summary>A transaction reason code (local table TRANSREASON), downloaded from the central table.</summary>
    public class TransReason : WORMapperBusinessBase<TransReason>
    {
        [Key]
        public string TransReasonCode { get; set; }
        public string TransReasonDescription { get; set; }
    }
}
