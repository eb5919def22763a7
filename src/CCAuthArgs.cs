/*
 * Carries the outcome of a card authorization: optional amount and transaction id, confirmation
 * and order strings, an approval status, and a list of related transactions.
 */
using System;
using System.Collections.Generic;
using ValviVik.ATR.Data;

namespace ValviVik.ATR.BOL
{
    public class CCAuthArgs
    {

        public enum ApprovalStatus : byte
        {
            Declined = 0,
            Accepted = 1,
            Void = 2,
            Offline = 3
        }


        /// <summary>
        /// The list is created here and its setter is private, so Transactions is never null and
        /// callers add to it.
        /// </summary>
        public CCAuthArgs()
        {
            Transactions = new List<AtrLiteTrans>();

        }
        public Nullable<Double> AuthorizationAmount { get; set; }
        public Nullable<Int32> TransactionId { get; set; }
        public string ConfirmationNumber { get; set; }
        public string OrderId { get; set; }
        public ApprovalStatus Status { get; set; }
        public List<AtrLiteTrans> Transactions { get; private set; }
    }
}
