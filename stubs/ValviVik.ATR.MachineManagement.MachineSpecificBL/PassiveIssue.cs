// Stands in for the machine-specific interfaces of the ATR machine-management layer
// (ValviVik.ATR.MachineManagement.MachineSpecificBL): passive (open-door) issue and bin exclusion.
using System;
using System.Collections.Generic;

namespace ValviVik.ATR.MachineManagement.MachineSpecificBL
{
    /// <summary>A machine that hides some of its bins from the issue screens.</summary>
    public interface IExcludeBins
    {
        bool Exclude(string cribBin);
    }

    /// <summary>
    /// One change a passive-issue machine found: a bin (CribBin, Quantity &gt; 0 issued, &lt; 0 returned) or a tag
    /// (OtherId, Quantity 1 came in, -1 went out).
    /// </summary>
    public class PassiveIssueObject
    {
        public string CribBin { get; set; }
        public int Quantity { get; set; }
        public string Comment { get; set; }
        public string OtherId { get; set; }
        public bool SuppressReturns { get; set; }
    }

    public interface IPassiveIssue : IMachine
    {
        event Action<IPassiveIssue, TimeSpan> Scan;
        event Action<IPassiveIssue, IList<PassiveIssueObject>> EndIssue;
        bool BeginIssue();
    }
}
