namespace ValviVik.ATR.Data
{
    /// <summary>UPDATESTATUS of the local rows queued for upload (ATRLITETRANS, EMPLOYEE, LOGINHISTORY).</summary>
    public enum UpdateStatus : byte
    {
        DidNotTryUpdate = 0,
        WaitingForCribMaster = 1,
        PROCESSING = 1,
        Updated = 2,
        UpdateFailed = 3,
        RECONCILED = 4
    }

    /// <summary>UPDATESTATUS of a transaction that still counts against item limits.</summary>
    public enum UpdateStatusValues : byte
    {
        PendingTransaction = 1
    }

    /// <summary>UPDATESTATUS of a transaction the server accepted.</summary>
    public enum UploadStatus : byte
    {
        Complete = 2
    }

    public static class ATRLiteData
    {
        public enum UPDATESTATUS : byte
        {
            Completed = 2
        }
    }

    /// <summary>Anything with a text that describes it to the user (the user-field lookup tables).</summary>
    public interface IPrimaryDescription
    {
        string PrimaryDescription { get; }
    }
}
