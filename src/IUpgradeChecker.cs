using System;
namespace ValviVik.ATR.BOL
{
    /// <summary>
    /// Defines an interface that can be used to determine if the application needs to be updated as well as preform update
    /// </summary>
    public   interface IUpgradeChecker
    {
        /// <summary>
        /// Returns true if appliation update is required
        /// </summary>
        Boolean UpdateRequired();

        /// <summary>
        /// Updates the apllication
        /// </summary>
        void UpdateApplication();
    }
}
