using System.Collections.Generic;

namespace ValviVik.ATRLite.BOL
{
    /// <summary>What the quantities of a cart are keyed by.</summary>
    public enum ShoppingCartType
    {
        /// <summary>Keyed by item number.</summary>
        References,
        /// <summary>Keyed by crib bin.</summary>
        CribBins
    }

    /// <summary>The items an employee picked to issue in one go, with their quantities.</summary>
    public class ShoppingCart
    {
        public ShoppingCartType CartType { get; set; }
        public Dictionary<string, int> ItemQtys { get; set; }
    }
}
