namespace ValviVik.ATR.Data.BOL.Managers.WitWorkSheetManager
{
    /// <summary>Mode codes of logged transactions; a bulk issue has a code of its own, which the server books as an
    /// issue of the bin down to its order point.</summary>
    public enum LOGTRANSACTIONTYPE : byte
    {
        BULK_ISSUE = 20
    }
}
