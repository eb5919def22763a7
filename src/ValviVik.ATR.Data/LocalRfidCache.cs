using System.Collections.Generic;
using Csla.WORMapper.Util;

namespace ValviVik.ATR.Data
{
    /// <summary>
    /// The local tags in memory, keyed by tag number; every write saves the tag.
    /// </summary>
    public class LocalRfidCache : AutoLoadObjectCache<LocalRFID, string>
    {
        protected override string GetKey(LocalRFID obj)
        {
            return obj.RFID;
        }

        protected override IEnumerable<LocalRFID> LoadObjects()
        {
            return LocalRFID.GetReadOnlyList("", "LocalRFIDNo");
        }

        /// <summary>Saves the tag and caches the saved instance under the key.</summary>
        public override LocalRFID WriteCache(string key, LocalRFID obj)
        {
            return base.WriteCache(key, obj.Save());
        }

        /// <summary>A new stored and cached tag (status Foreign until a status change), or null when the tag exists.</summary>
        public LocalRFID AddNew(string rfid)
        {
            if (ReadCache(rfid) != null || LocalRFID.Count("RFID = {0}", rfid) > 0)
            {
                return null;
            }
            LocalRFID tag = LocalRFID.Create();
            tag.RFID = rfid;
            tag.Status = (short)LocalRFID.RFIDStatus.Foreign;
            return WriteCache(rfid, tag);
        }

        /// <summary>A snapshot of the cached tags.</summary>
        public IEnumerable<LocalRFID> GetList(bool reload = false)
        {
            return GetCacheContents(reload);
        }
    }
}
