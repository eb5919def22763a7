// Stands in for the CribMaster server's BOL string resources (ValviVik.CribMaster.BOL.Properties.Resources):
// the IDS_ strings the kiosk shows; {n} where callers format.
namespace ValviVik.CribMaster.BOL.Properties
{
    public static class Resources
    {
        public static string IDS_ATR { get { return "ATR"; } }
        public static string IDS_ATRSTATBLACK { get { return "Black"; } }
        public static string IDS_ATRSTATGREEN { get { return "Green"; } }
        public static string IDS_ATRSTATRED { get { return "Red"; } }
        public static string IDS_ATRSTATYELLOW { get { return "Yellow"; } }
        public static string IDS_BIN_0_ASSIGNEDTOLOT_1_WILLREASSIGNTOLOT_2_ { get { return "Bin {0} is assigned to lot {1}. It will be reassigned to lot {2}."; } }
        public static string IDS_BIN_0_CONTAINSLOT_1_ONLYONELOTNUMBERCANBEASSOCIATEDTOABINATTIME { get { return "Bin {0} contains lot {1}. Only one lot number can be associated to a bin at a time."; } }
        public static string IDS_BIN_0_MUSTBEEMPTYTOASSIGNLOTNUMBER { get { return "Bin {0} must be empty to assign a lot number."; } }
        public static string IDS_EMPLOYEESHITREDOONLOCATIONS { get { return "Employee {0} hit redo on location {1}."; } }
        public static string IDS_KEYUSAGE { get { return "Key usage"; } }
        public static string IDS_LOT_0_INACTIVEWILLACTIVATELOT { get { return "Lot {0} is inactive. The lot will be activated."; } }
        public static string IDS_MSG_LOTEXPIRED { get { return "Lot {0} expired on {1}."; } }
        public static string IDS_MSG_MATCHFAILEDNEW { get { return "The new passwords do not match."; } }
        public static string IDS_MSG_MATCHFAILEDOLD { get { return "The old password does not match."; } }
        public static string IDS_MSG_MAXIMUMPASSWORDLENGTH { get { return "The password must be at most {0} characters long."; } }
        public static string IDS_MSG_MINIMUMPASSWORDLENGTH { get { return "The password must be at least {0} characters long."; } }
        public static string IDS_MSG_NEWPASSWORDMUSTBEDIFFERENT { get { return "The new password must be different from the old password."; } }
        public static string IDS_OUTOFSTOCK { get { return "Out of stock: "; } }
        public static string IDS_PLEASECONFIRMTHEOLDPASSWORDIFNECESSARYANDVERIFYTHENEWPASSWORD { get { return "Please confirm the old password if necessary and verify the new password."; } }
    }
}
