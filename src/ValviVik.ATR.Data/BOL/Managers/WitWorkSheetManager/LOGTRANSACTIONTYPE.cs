namespace ValviVik.ATR.Data.BOL.Managers.WitWorkSheetManager
{
    /// <summary>Mode codes of logged transactions; a bulk issue is stored as an issue (Mode 0).</summary>
    public enum LOGTRANSACTIONTYPE : byte
    {
        BULK_ISSUE = 0
    }
}
