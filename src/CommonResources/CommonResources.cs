/*
 * Holds the kiosk's message and status texts as read-only static string properties, in ATRMessage,
 * plus the loose words in Keywords. Each getter is expression-bodied, so every read returns the
 * same literal and no caller can assign a new text. Texts with {n} placeholders are filled in with
 * string.Format by the caller. The caller must supply at least as many arguments as the highest
 * index plus one, or string.Format throws a FormatException. Texts without braces can be shown as
 * they are.
 */
namespace CommonResources
{
    /// <summary>The kiosk's message texts; <c>{n}</c> marks an argument the caller formats in.</summary>
    public static class ATRMessage
    {
        /// <summary>
        /// Two arguments: {0} is the thing being assigned and {1} the reason; formatting with only
        /// one argument throws.
        /// </summary>
        public static string Assigment_Error => "Unable to assign {0}: {1}";
        public static string Attempting_to_Log_Startup_in_EventLog => "Attempting to log startup in the event log...";
        public static string Attempting_to_connect => "Attempting to connect...";
        /// <summary>
        /// Two arguments, the bin and its quantity; the two spaces between the parts are part of
        /// the text.
        /// </summary>
        public static string Bin_0_Bin_Quantity__1 => "Bin: {0}  Bin Quantity: {1}";
        public static string Cannot_verify_the_machine_name_for_this_crib_running_in_disconnected_mode => "Cannot verify the machine name for this crib. Running in disconnected mode.";
        public static string Checking_for_Connection => "Checking for connection...";
        public static string Checking_for_application_updates => "Checking for application updates...";
        /// <summary>
        /// The custom format "0" prints the number rounded to a whole, with no decimals: 12.6
        /// seconds gives "Checklist completed in 13 seconds".
        /// </summary>
        public static string Checklist_completed_in_0_seconds => "Checklist completed in {0:0} seconds";
        public static string Clearing_Local_RFID_Cache => "Clearing local RFID cache...";
        public static string Clearing_Local_RFID_Harvest_List => "Clearing local RFID harvest list...";
        public static string CribBin_0_does_not_exist_in_the_local_DB => "Crib bin {0} does not exist in the local database";
        public static string Crib_0_does_not_exist_in_your_database => "Crib {0} does not exist in your database";
        public static string Cribbins_with_no_tag_assignment => "Crib bins with no tag assignment:";
        public static string Diagnostics_folder_nonexist => "The diagnostics folder does not exist.";
        public static string Downloading_Application_Updates => "Downloading application updates...";
        public static string Employee_0_does_not_have_the_required_access_code_for_item_1 => "Employee {0} does not have the required access code for item {1}";
        public static string Error_Issuing_Item => "Error issuing item";
        public static string Error_issuing_serialized_item => "Error issuing serialized item";
        public static string Error_saving_one_transfer => "Error saving one transfer";
        public static string Final_Synchronization => "Final synchronization...";
        /// <summary>
        /// Two arguments, the tag and then its status, which appears in brackets.
        /// </summary>
        public static string Foreign_Tag_detected => "Foreign tag detected: {0} (status: {1})";
        /// <summary>
        /// {0} is the elapsed seconds and {1} the running count of tags.
        /// </summary>
        public static string Harvesting_0_seconds_1_total_tags => "Harvesting... {0} seconds, {1} total tags";
        public static string Header_Item_Number => "Item Number: {0}";
        public static string Initializing_RFID_Reader => "Initializing RFID reader...";
        public static string Issue_disabled_for_the_selected_bin => "Issue is disabled for the selected bin";
        public static string Item_0_does_not_exist_in_the_local_DB => "Item {0} does not exist in the local database";
        /// <summary>
        /// Two arguments, the item and the minutes still to wait; the text says "minute(s)" so that
        /// it reads for any count.
        /// </summary>
        public static string Item_0_has_an_1_minutes_left_to_reach_its_issue_delay_time => "Item {0} has {1} minute(s) left to reach its issue delay time";
        /// <summary>
        /// Three arguments: the item, the lot and the expiry, in that order.
        /// </summary>
        public static string Item_0_is_associated_to_Lot_1_which_expires_2 => "Item {0} is associated to lot {1}, which expires {2}";
        /// <summary>
        /// Two arguments joined by " - "; the text itself does not fix which value comes first.
        /// </summary>
        public static string LOGGEDIN => "{0} - {1} logged in";
        public static string Merging_Domestic_Tag_List_to_Local_Table => "Merging domestic tag list to local table...";
        public static string Merging_Employees_0_ => "Merging employees ({0})...";
        public static string No_Item_Selected => "No item selected";
        public static string No_Sites_Specified => "No sites specified";
        public static string No_bin_selected => "No bin selected";
        public static string No_client_machine_configured => "No client machine configured";
        public static string No_item_in_bin => "No item in bin";
        public static string No_serial_ids_available => "No serial IDs available";
        public static string Not_Enough_Quantity_Available => "Not enough quantity available";
        public static string Not_enough_quantity_in_selected_bin => "Not enough quantity in the selected bin";
        public static string Obtaining_Initial_Tag_Harvest_0_seconds => "Obtaining initial tag harvest... {0} seconds";
        /// <summary>
        /// One argument, the number of transactions about to be sent.
        /// </summary>
        public static string Preparing_0_pending_transactions_for_upload => "Preparing {0} pending transactions for upload...";
        /// <summary>
        /// {0} is a preceding message; the \r\n puts the OK/Cancel prompt on a line of its own
        /// below it.
        /// </summary>
        public static string Press_OK_to_continue_press_Cancel_to_cancel_assigment => "{0}\r\nPress OK to continue, press Cancel to cancel the assignment.";
        public static string Reconciling_Foreign_Tags_in_Local_RFID_Table => "Reconciling foreign tags in local RFID table...";
        public static string Reconciling_Harvested_Tags_with_Local_RFID_Table => "Reconciling harvested tags with local RFID table...";
        public static string Refreshing_crib_options => "Refreshing crib options...";
        public static string Retrieving_Bin_List => "Retrieving bin list...";
        public static string Retrieving_Check_out_records => "Retrieving check-out records...";
        public static string Retrieving_Employee_List => "Retrieving employee list...";
        public static string Retrieving_Item_List => "Retrieving item list...";
        public static string Retrieving_Keywords => "Retrieving keywords...";
        public static string Retrieving_Linked_Files => "Retrieving linked files...";
        public static string Retrieving_Lot_Numbers => "Retrieving lot numbers...";
        public static string Retrieving_Options => "Retrieving options...";
        public static string Retrieving_SerialId => "Retrieving serial IDs...";
        public static string Retrieving_Toolbags => "Retrieving tool bags...";
        public static string Retrieving_User_Table_Information => "Retrieving user table information...";
        public static string Scanning_Cabinet => "Scanning cabinet...";
        public static string Selected_item_unavailable => "The selected item is unavailable";
        public static string Syncing_Application_Settings => "Syncing application settings...";
        public static string Syncing_RFID_List => "Syncing RFID list...";
        /// <summary>
        /// Four arguments: the tag, two descriptive values and the crib, in that order.
        /// </summary>
        public static string Tag_0_assigned_to_1_2_in_Crib_3 => "Tag {0} assigned to {1} {2} in crib {3}";
        public static string Tag_0_does_not_exist_in_the_database => "Tag {0} does not exist in the database";
        /// <summary>
        /// Three arguments: the tag followed by the two values it is assigned to.
        /// </summary>
        public static string Tag_0_is_assigned_to_1_2_Are_you_sure_you_want_to_UNASSIGN_the_tag => "Tag {0} is assigned to {1} {2}. Are you sure you want to UNASSIGN the tag?";
        public static string The_selected_bin_does_not_have_enough_quantity_for_issue => "The selected bin does not have enough quantity for issue";
        public static string The_selected_item_does_not_have_enough_quantity_for_issue => "The selected item does not have enough quantity for issue";
        public static string Total_tags_0 => "Total tags: {0}";
        public static string Total_tags_not_assigned_to_this_cabinet_0 => "Total tags not assigned to this cabinet: {0}";
        public static string Total_tags_with_no_assigned_cribbin_0 => "Total tags with no assigned crib bin: {0}";
        public static string Unable_to_adjust_bin_quantity => "Unable to adjust bin quantity";
        /// <summary>
        /// {0} sits inside brackets, so a caller passing a reason gets "Unable to adjust quantity
        /// (reason)".
        /// </summary>
        public static string Unable_to_adjust_quantity_0_ => "Unable to adjust quantity ({0})";
        public static string Unable_to_assign_tags => "Unable to assign tags";
        public static string Unable_to_begin_passive_issue_on_crib_0 => "Unable to begin passive issue on crib {0}";
        public static string Unable_to_check_Item_Limits_0_ => "Unable to check item limits ({0})";
        public static string Unable_to_check_access_to_cabine_Machine_disconnected => "Unable to check access to cabinet. Machine disconnected!";
        public static string Unable_to_check_item_access_code_No_item_supplied => "Unable to check item access code. No item supplied.";
        public static string Unable_to_fetch_bin_from_CribMaster_database => "Unable to fetch bin from CribMaster database";
        public static string Unable_to_initialize_RFID_Reader => "Unable to initialize RFID reader";
        /// <summary>
        /// Shares its opening with Unable_to_initialize_RFID_Reader and adds a second sentence;
        /// both take no arguments.
        /// </summary>
        public static string Unable_to_initialize_RFID_Reader_No_transactions_will_be_created => "Unable to initialize RFID reader. No transactions will be created.";
        public static string Unable_to_issue_serialized_items_while_disconnected => "Unable to issue serialized items while disconnected";
        public static string Unable_to_save_transaction => "Unable to save transaction";
        public static string Unknown => "Unknown";
        public static string Unknown_error_in_object_type_0_value_1 => "Unknown error in object type {0}, value {1}";
        public static string Uploading_Employee_Changes => "Uploading employee changes...";
        public static string Uploading_Employee_Login_History => "Uploading employee login history...";
        public static string Uploading_Event_Log => "Uploading event log...";
        public static string Uploading_Pending_Transactions => "Uploading pending transactions...";
        public static string Uploading_Tag_Status_Changes => "Uploading tag status changes...";
        public static string Uploading_images => "Uploading images...";
        public static string Uploading_transaction_set => "Uploading transaction set...";
        /// <summary>
        /// One argument, the total number of transactions in the set.
        /// </summary>
        public static string Uploading_transaction_set_0_total_transactions => "Uploading transaction set ({0} total transactions)...";
        public static string Would_you_like_to_vend_from_the_next_available_location => "Would you like to vend from the next available location?";
        public static string You_are_changing_the_NotifyOnLicenseExpiry_option_to_false_Are_you_sure => "You are changing the NotifyOnLicenseExpiry option to false. Are you sure?";
        /// <summary>
        /// Starts with two arguments, {0} and {1}, which name the thing that has no tag; the OK
        /// prompt follows.
        /// </summary>
        public static string _0_1_is_not_assigned_to_a_tag_Press_Ok_to_continue => "{0} {1} is not assigned to a tag. Press OK to continue.";
        /// <summary>
        /// Same pattern as the Cancel prompt above: {0} is a message and the question comes on the
        /// next line.
        /// </summary>
        public static string _0_Do_you_want_to_continue => "{0}\r\nDo you want to continue?";
        /// <summary>
        /// Two counts: {0} is the items in and {1} the items out.
        /// </summary>
        public static string _0_items_IN_1_items_OUT => "{0} items IN, {1} items OUT";
        /// <summary>
        /// One argument, the number of tags; the text begins with it.
        /// </summary>
        public static string _0_tags_assigned => "{0} tags assigned";
    }

    /// <summary>Words the kiosk puts together into messages.</summary>
    public static class Keywords
    {
        public static string Bin => "Bin";
        public static string packages => "packages";
        public static string remaining => "remaining";
        /// <summary>
        /// The only entry here made of two words.
        /// </summary>
        public static string PackageQty => "Package Qty";
    }
}
