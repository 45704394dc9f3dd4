namespace mainapp.Properties {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("mainapp.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        internal static string Acc_Usage {
            get {
                return ResourceManager.GetString("Acc_Usage", resourceCulture);
            }
        }
        
        internal static string Account_Create_Key {
            get {
                return ResourceManager.GetString("Account_Create_Key", resourceCulture);
            }
        }
        
        internal static string Account_Limit_Exceeds {
            get {
                return ResourceManager.GetString("Account_Limit_Exceeds", resourceCulture);
            }
        }
        
        internal static string Account_Name {
            get {
                return ResourceManager.GetString("Account_Name", resourceCulture);
            }
        }
        
        internal static string Active {
            get {
                return ResourceManager.GetString("Active", resourceCulture);
            }
        }
        
        internal static string Add_Collection {
            get {
                return ResourceManager.GetString("Add_Collection", resourceCulture);
            }
        }
        
        internal static string Add_Group {
            get {
                return ResourceManager.GetString("Add_Group", resourceCulture);
            }
        }
        
        internal static string Add_New_Collection {
            get {
                return ResourceManager.GetString("Add_New_Collection", resourceCulture);
            }
        }
        
        internal static string Add_New_Group {
            get {
                return ResourceManager.GetString("Add_New_Group", resourceCulture);
            }
        }
        
        internal static string Add_New_Group_or_Collection {
            get {
                return ResourceManager.GetString("Add_New_Group_or_Collection", resourceCulture);
            }
        }
        
        internal static string AddReportRequest {
            get {
                return ResourceManager.GetString("AddReportRequest", resourceCulture);
            }
        }
        
        internal static string Admin {
            get {
                return ResourceManager.GetString("Admin", resourceCulture);
            }
        }
        
        internal static string AdminOnlyLabel {
            get {
                return ResourceManager.GetString("AdminOnlyLabel", resourceCulture);
            }
        }
        
        internal static string AdvancedRights {
            get {
                return ResourceManager.GetString("AdvancedRights", resourceCulture);
            }
        }
        
        internal static string After_add_group {
            get {
                return ResourceManager.GetString("After_add_group", resourceCulture);
            }
        }
        
        internal static string and_deleted_after_further {
            get {
                return ResourceManager.GetString("and_deleted_after_further", resourceCulture);
            }
        }
        
        internal static string AppName {
            get {
                return ResourceManager.GetString("AppName", resourceCulture);
            }
        }
        
        internal static string Archive {
            get {
                return ResourceManager.GetString("Archive", resourceCulture);
            }
        }
        
        internal static string Archives {
            get {
                return ResourceManager.GetString("Archives", resourceCulture);
            }
        }
        
        internal static string Assigned {
            get {
                return ResourceManager.GetString("Assigned", resourceCulture);
            }
        }
        
        internal static string AuthNotRequiredLabel {
            get {
                return ResourceManager.GetString("AuthNotRequiredLabel", resourceCulture);
            }
        }
        
        internal static string AuthRequiredLabel {
            get {
                return ResourceManager.GetString("AuthRequiredLabel", resourceCulture);
            }
        }
        
        internal static string Auto_Update_Backup_Client {
            get {
                return ResourceManager.GetString("Auto_Update_Backup_Client", resourceCulture);
            }
        }
        
        internal static string Automatic {
            get {
                return ResourceManager.GetString("Automatic", resourceCulture);
            }
        }
        
        internal static string Automatic_Backups {
            get {
                return ResourceManager.GetString("Automatic_Backups", resourceCulture);
            }
        }
        
        internal static string Backup_Collection {
            get {
                return ResourceManager.GetString("Backup_Collection", resourceCulture);
            }
        }
        
        internal static string Backup_Express {
            get {
                return ResourceManager.GetString("Backup_Express", resourceCulture);
            }
        }
        
        internal static string Backup_Group {
            get {
                return ResourceManager.GetString("Backup_Group", resourceCulture);
            }
        }
        
        internal static string Backup_Time {
            get {
                return ResourceManager.GetString("Backup_Time", resourceCulture);
            }
        }
        
        internal static string BackupReferences {
            get {
                return ResourceManager.GetString("BackupReferences", resourceCulture);
            }
        }
        
        internal static string BackupSnapshotNoData {
            get {
                return ResourceManager.GetString("BackupSnapshotNoData", resourceCulture);
            }
        }
        
        internal static string BackupSnapshotQueued {
            get {
                return ResourceManager.GetString("BackupSnapshotQueued", resourceCulture);
            }
        }
        
        internal static string BackupSnapshotStarted {
            get {
                return ResourceManager.GetString("BackupSnapshotStarted", resourceCulture);
            }
        }
        
        internal static string BrandId {
            get {
                return ResourceManager.GetString("BrandId", resourceCulture);
            }
        }
        
        internal static string BrandName {
            get {
                return ResourceManager.GetString("BrandName", resourceCulture);
            }
        }
        
        internal static string Briefcase {
            get {
                return ResourceManager.GetString("Briefcase", resourceCulture);
            }
        }

        internal static string Cannot_deselect_all_pools {
            get {
                return ResourceManager.GetString("Cannot_deselect_all_pools", resourceCulture);
            }
        }
        
        internal static string Cannot_deselect_pool_location_for_new_accounts {
            get {
                return ResourceManager.GetString("Cannot_deselect_pool_location_for_new_accounts", resourceCulture);
            }
        }
        
        internal static string Category {
            get {
                return ResourceManager.GetString("Category", resourceCulture);
            }
        }
        
        internal static string CategoryLabel {
            get {
                return ResourceManager.GetString("CategoryLabel", resourceCulture);
            }
        }
        
        internal static string Client_Banner_URL {
            get {
                return ResourceManager.GetString("Client_Banner_URL", resourceCulture);
            }
        }
        
        internal static string Client_Updates {
            get {
                return ResourceManager.GetString("Client_Updates", resourceCulture);
            }
        }
        
        internal static string cNO {
            get {
                return ResourceManager.GetString("cNO", resourceCulture);
            }
        }
        
        internal static string Collection_Pools_Configuration {
            get {
                return ResourceManager.GetString("Collection_Pools_Configuration", resourceCulture);
            }
        }
        
        internal static string Column {
            get {
                return ResourceManager.GetString("Column", resourceCulture);
            }
        }
        
        internal static string Command_delete_backup_set_of_user {
            get {
                return ResourceManager.GetString("Command_delete_backup_set_of_user", resourceCulture);
            }
        }
        
        internal static string Command_delete_selected_users {
            get {
                return ResourceManager.GetString("Command_delete_selected_users", resourceCulture);
            }
        }
        
        internal static string ConfigureRequestTitle {
            get {
                return ResourceManager.GetString("ConfigureRequestTitle", resourceCulture);
            }
        }
        
        internal static string ConfigureThisReport {
            get {
                return ResourceManager.GetString("ConfigureThisReport", resourceCulture);
            }
        }
        
        internal static string Create_Key {
            get {
                return ResourceManager.GetString("Create_Key", resourceCulture);
            }
        }
        
        internal static string CreateDate {
            get {
                return ResourceManager.GetString("CreateDate", resourceCulture);
            }
        }
        
        internal static string CreateRequestTitle {
            get {
                return ResourceManager.GetString("CreateRequestTitle", resourceCulture);
            }
        }
        
        internal static string Customize_Columns {
            get {
                return ResourceManager.GetString("Customize_Columns", resourceCulture);
            }
        }
        
        internal static string CustomizeColumns {
            get {
                return ResourceManager.GetString("CustomizeColumns", resourceCulture);
            }
        }
        
        internal static string cYES {
            get {
                return ResourceManager.GetString("cYES", resourceCulture);
            }
        }
        
        internal static string Daily {
            get {
                return ResourceManager.GetString("Daily", resourceCulture);
            }
        }
        
        internal static string DailyScheduleText {
            get {
                return ResourceManager.GetString("DailyScheduleText", resourceCulture);
            }
        }
        
        internal static string Data_Protected {
            get {
                return ResourceManager.GetString("Data_Protected", resourceCulture);
            }
        }
        
        internal static string Data_ProtectedAll {
            get {
                return ResourceManager.GetString("Data_ProtectedAll", resourceCulture);
            }
        }
        
        internal static string Data_Selected {
            get {
                return ResourceManager.GetString("Data_Selected", resourceCulture);
            }
        }
        
        internal static string DateDisplayEndDate {
            get {
                return ResourceManager.GetString("DateDisplayEndDate", resourceCulture);
            }
        }
        
        internal static string DateDisplayIndefinite {
            get {
                return ResourceManager.GetString("DateDisplayIndefinite", resourceCulture);
            }
        }
        
        internal static string DateDisplayOccurrences {
            get {
                return ResourceManager.GetString("DateDisplayOccurrences", resourceCulture);
            }
        }
        
        internal static string days {
            get {
                return ResourceManager.GetString("days", resourceCulture);
            }
        }
        
        internal static string Def_Account_Size {
            get {
                return ResourceManager.GetString("Def_Account_Size", resourceCulture);
            }
        }
        
        internal static string Def_group_message {
            get {
                return ResourceManager.GetString("Def_group_message", resourceCulture);
            }
        }
        
        internal static string Default {
            get {
                return ResourceManager.GetString("Default", resourceCulture);
            }
        }
        
        internal static string Default_Account_Size_GB {
            get {
                return ResourceManager.GetString("Default_Account_Size_GB", resourceCulture);
            }
        }
        
        internal static string DeleteAllRequestsPrompt {
            get {
                return ResourceManager.GetString("DeleteAllRequestsPrompt", resourceCulture);
            }
        }
        
        internal static string DeleteReportPrompt {
            get {
                return ResourceManager.GetString("DeleteReportPrompt", resourceCulture);
            }
        }
        
        internal static string DeleteReportRequest {
            get {
                return ResourceManager.GetString("DeleteReportRequest", resourceCulture);
            }
        }
        
        internal static string Delivery {
            get {
                return ResourceManager.GetString("Delivery", resourceCulture);
            }
        }
        
        internal static string DeliveryAddLabel {
            get {
                return ResourceManager.GetString("DeliveryAddLabel", resourceCulture);
            }
        }
        
        internal static string DeliveryInstrSummaryColumn {
            get {
                return ResourceManager.GetString("DeliveryInstrSummaryColumn", resourceCulture);
            }
        }
        
        internal static string DeliveryPropsLabel {
            get {
                return ResourceManager.GetString("DeliveryPropsLabel", resourceCulture);
            }
        }
        
        internal static string DeliveryRemoveLabel {
            get {
                return ResourceManager.GetString("DeliveryRemoveLabel", resourceCulture);
            }
        }
        
        internal static string DeliveryTypeColumn {
            get {
                return ResourceManager.GetString("DeliveryTypeColumn", resourceCulture);
            }
        }

        internal static string DescLabel {
            get {
                return ResourceManager.GetString("DescLabel", resourceCulture);
            }
        }
        
        internal static string Description {
            get {
                return ResourceManager.GetString("Description", resourceCulture);
            }
        }
        
        internal static string Desktop_and_Laptop {
            get {
                return ResourceManager.GetString("Desktop_and_Laptop", resourceCulture);
            }
        }
        
        internal static string DisableReportsWarning {
            get {
                return ResourceManager.GetString("DisableReportsWarning", resourceCulture);
            }
        }
        
        internal static string Do_not_backup_files_older_than {
            get {
                return ResourceManager.GetString("Do_not_backup_files_older_than", resourceCulture);
            }
        }
        
        internal static string Editing_Collection {
            get {
                return ResourceManager.GetString("Editing_Collection", resourceCulture);
            }
        }
        
        internal static string Editing_Group {
            get {
                return ResourceManager.GetString("Editing_Group", resourceCulture);
            }
        }
        
        internal static string Email {
            get {
                return ResourceManager.GetString("Email", resourceCulture);
            }
        }
        
        internal static string Email_from {
            get {
                return ResourceManager.GetString("Email_from", resourceCulture);
            }
        }
        
        internal static string Email_Notification {
            get {
                return ResourceManager.GetString("Email_Notification", resourceCulture);
            }
        }
        
        internal static string Email_to {
            get {
                return ResourceManager.GetString("Email_to", resourceCulture);
            }
        }
        
        internal static string EmailBodyLabel {
            get {
                return ResourceManager.GetString("EmailBodyLabel", resourceCulture);
            }
        }
        
        internal static string EmailCcLabel {
            get {
                return ResourceManager.GetString("EmailCcLabel", resourceCulture);
            }
        }
        
        internal static string EmailDeliveryOptionsLabel {
            get {
                return ResourceManager.GetString("EmailDeliveryOptionsLabel", resourceCulture);
            }
        }
        
        internal static string EmailFromLabel {
            get {
                return ResourceManager.GetString("EmailFromLabel", resourceCulture);
            }
        }
        
        internal static string EmailFromWarning {
            get {
                return ResourceManager.GetString("EmailFromWarning", resourceCulture);
            }
        }
        
        internal static string EmailInvalidCcWarning {
            get {
                return ResourceManager.GetString("EmailInvalidCcWarning", resourceCulture);
            }
        }
        
        internal static string EmailInvalidFromWarning {
            get {
                return ResourceManager.GetString("EmailInvalidFromWarning", resourceCulture);
            }
        }
        
        internal static string EmailInvalidToWarning {
            get {
                return ResourceManager.GetString("EmailInvalidToWarning", resourceCulture);
            }
        }
        
        internal static string EmailOnlyOneFromWarning {
            get {
                return ResourceManager.GetString("EmailOnlyOneFromWarning", resourceCulture);
            }
        }
        
        internal static string EmailReportDelivTitle {
            get {
                return ResourceManager.GetString("EmailReportDelivTitle", resourceCulture);
            }
        }
        
        internal static string EmailReportNow {
            get {
                return ResourceManager.GetString("EmailReportNow", resourceCulture);
            }
        }
        
        internal static string EmailSubjectLabel {
            get {
                return ResourceManager.GetString("EmailSubjectLabel", resourceCulture);
            }
        }
        
        internal static string EmailToLabel {
            get {
                return ResourceManager.GetString("EmailToLabel", resourceCulture);
            }
        }
        
        internal static string EmailToWarning {
            get {
                return ResourceManager.GetString("EmailToWarning", resourceCulture);
            }
        }
        
        internal static string Enable_Client_Banner {
            get {
                return ResourceManager.GetString("Enable_Client_Banner", resourceCulture);
            }
        }
        
        internal static string Enable_Profiling {
            get {
                return ResourceManager.GetString("Enable_Profiling", resourceCulture);
            }
        }
        
        internal static string Ent_Server_Edition {
            get {
                return ResourceManager.GetString("Ent_Server_Edition", resourceCulture);
            }
        }
        
        internal static string EntDaily {
            get {
                return ResourceManager.GetString("EntDaily", resourceCulture);
            }
        }
        
        internal static string EntDaysOfMonthLabel {
            get {
                return ResourceManager.GetString("EntDaysOfMonthLabel", resourceCulture);
            }
        }
        
        internal static string EntDeleteDaysLabel {
            get {
                return ResourceManager.GetString("EntDeleteDaysLabel", resourceCulture);
            }
        }
        
        internal static string EntDeleteRecordsLabel {
            get {
                return ResourceManager.GetString("EntDeleteRecordsLabel", resourceCulture);
            }
        }
        
        internal static string EntEnforceRetention {
            get {
                return ResourceManager.GetString("EntEnforceRetention", resourceCulture);
            }
        }
        
        internal static string Enterprise {
            get {
                return ResourceManager.GetString("Enterprise", resourceCulture);
            }
        }
        
        internal static string EntFirstDayOfMonthLabel {
            get {
                return ResourceManager.GetString("EntFirstDayOfMonthLabel", resourceCulture);
            }
        }
        
        internal static string EntLastDayOfMonthLabel {
            get {
                return ResourceManager.GetString("EntLastDayOfMonthLabel", resourceCulture);
            }
        }
        
        internal static string EntRetentionPeriodLabel {
            get {
                return ResourceManager.GetString("EntRetentionPeriodLabel", resourceCulture);
            }
        }
        
        internal static string EntWeekdaysOnly {
            get {
                return ResourceManager.GetString("EntWeekdaysOnly", resourceCulture);
            }
        }
        
        internal static string EntWeekendDaysOnly {
            get {
                return ResourceManager.GetString("EntWeekendDaysOnly", resourceCulture);
            }
        }
        
        internal static string ErrorCommunicatingWithSP {
            get {
                return ResourceManager.GetString("ErrorCommunicatingWithSP", resourceCulture);
            }
        }
        
        internal static string Eval_accounts_disabled_after {
            get {
                return ResourceManager.GetString("Eval_accounts_disabled_after", resourceCulture);
            }
        }
        
        internal static string Eval_group_disabled_on {
            get {
                return ResourceManager.GetString("Eval_group_disabled_on", resourceCulture);
            }
        }
        
        internal static string Exchange_SIR {
            get {
                return ResourceManager.GetString("Exchange_SIR", resourceCulture);
            }
        }
        
        internal static string Exchange_SIREE {
            get {
                return ResourceManager.GetString("Exchange_SIREE", resourceCulture);
            }
        }
        
        internal static string Exchange_SMR {
            get {
                return ResourceManager.GetString("Exchange_SMR", resourceCulture);
            }
        }
        
        internal static string Exclusions {
            get {
                return ResourceManager.GetString("Exclusions", resourceCulture);
            }
        }
        
        internal static string Expiry {
            get {
                return ResourceManager.GetString("Expiry", resourceCulture);
            }
        }
        
        internal static string FailedDeleteRequest1 {
            get {
                return ResourceManager.GetString("FailedDeleteRequest1", resourceCulture);
            }
        }
        
        internal static string FailedDeleteRequest2 {
            get {
                return ResourceManager.GetString("FailedDeleteRequest2", resourceCulture);
            }
        }
        
        internal static string FilenameLabel {
            get {
                return ResourceManager.GetString("FilenameLabel", resourceCulture);
            }
        }
        
        internal static string Files_Folders_Protected {
            get {
                return ResourceManager.GetString("Files_Folders_Protected", resourceCulture);
            }
        }
        
        internal static string Files_Protected {
            get {
                return ResourceManager.GetString("Files_Protected", resourceCulture);
            }
        }
        
        internal static string Files_Selected {
            get {
                return ResourceManager.GetString("Files_Selected", resourceCulture);
            }
        }
        
        internal static string FileServer {
            get {
                return ResourceManager.GetString("FileServer", resourceCulture);
            }
        }
        
        internal static string FileServer_IP_Address {
            get {
                return ResourceManager.GetString("FileServer_IP_Address", resourceCulture);
            }
        }
        
        internal static string FileServer_Waring {
            get {
                return ResourceManager.GetString("FileServer_Waring", resourceCulture);
            }
        }
        
        internal static string FirstDay {
            get {
                return ResourceManager.GetString("FirstDay", resourceCulture);
            }
        }
        
        internal static string Frequency {
            get {
                return ResourceManager.GetString("Frequency", resourceCulture);
            }
        }
        
        internal static string FTP_to {
            get {
                return ResourceManager.GetString("FTP_to", resourceCulture);
            }
        }
        
        internal static string FtpOptionsFrameTitle {
            get {
                return ResourceManager.GetString("FtpOptionsFrameTitle", resourceCulture);
            }
        }
        
        internal static string FtpPasswordLabel {
            get {
                return ResourceManager.GetString("FtpPasswordLabel", resourceCulture);
            }
        }
        
        internal static string FTPReportDelivTitle {
            get {
                return ResourceManager.GetString("FTPReportDelivTitle", resourceCulture);
            }
        }
        
        internal static string FtpTargetLocationLabel {
            get {
                return ResourceManager.GetString("FtpTargetLocationLabel", resourceCulture);
            }
        }
        
        internal static string FtpUsernameLabel {
            get {
                return ResourceManager.GetString("FtpUsernameLabel", resourceCulture);
            }
        }
        
        internal static string General {
            get {
                return ResourceManager.GetString("General", resourceCulture);
            }
        }
        
        internal static string GeneralError {
            get {
                return ResourceManager.GetString("GeneralError", resourceCulture);
            }
        }
        
        internal static string GeneralReportProperties {
            get {
                return ResourceManager.GetString("GeneralReportProperties", resourceCulture);
            }
        }
        
        internal static string Generator {
            get {
                return ResourceManager.GetString("Generator", resourceCulture);
            }
        }
        
        internal static string GeneratorLabel {
            get {
                return ResourceManager.GetString("GeneratorLabel", resourceCulture);
            }
        }
        
        internal static string GlobalFromAddress {
            get {
                return ResourceManager.GetString("GlobalFromAddress", resourceCulture);
            }
        }
        
        internal static string GlobalGroupAddress {
            get {
                return ResourceManager.GetString("GlobalGroupAddress", resourceCulture);
            }
        }
        
        internal static string Group_Admin {
            get {
                return ResourceManager.GetString("Group_Admin", resourceCulture);
            }
        }
        
        internal static string Group_Enabled {
            get {
                return ResourceManager.GetString("Group_Enabled", resourceCulture);
            }
        }
        
        internal static string Group_is_disabled {
            get {
                return ResourceManager.GetString("Group_is_disabled", resourceCulture);
            }
        }
        
        internal static string Group_Limit_Exceeds {
            get {
                return ResourceManager.GetString("Group_Limit_Exceeds", resourceCulture);
            }
        }
        
        internal static string Group_Name {
            get {
                return ResourceManager.GetString("Group_Name", resourceCulture);
            }
        }
        
        internal static string Group_Notes {
            get {
                return ResourceManager.GetString("Group_Notes", resourceCulture);
            }
        }
        
        internal static string Group_Overspill {
            get {
                return ResourceManager.GetString("Group_Overspill", resourceCulture);
            }
        }
        
        internal static string Groupwise {
            get {
                return ResourceManager.GetString("Groupwise", resourceCulture);
            }
        }
        
        internal static string GuiUtilActivationInformation {
            get {
                return ResourceManager.GetString("GuiUtilActivationInformation", resourceCulture);
            }
        }
        
        internal static string GuiUtilActivationKey {
            get {
                return ResourceManager.GetString("GuiUtilActivationKey", resourceCulture);
            }
        }
        
        internal static string GuiUtilAddress {
            get {
                return ResourceManager.GetString("GuiUtilAddress", resourceCulture);
            }
        }
        
        internal static string GuiUtilBrands {
            get {
                return ResourceManager.GetString("GuiUtilBrands", resourceCulture);
            }
        }
        
        internal static string GuiUtilCertInformation {
            get {
                return ResourceManager.GetString("GuiUtilCertInformation", resourceCulture);
            }
        }
        
        internal static string GuiUtilCity {
            get {
                return ResourceManager.GetString("GuiUtilCity", resourceCulture);
            }
        }
        
        internal static string GuiUtilCountryCode {
            get {
                return ResourceManager.GetString("GuiUtilCountryCode", resourceCulture);
            }
        }
        
        internal static string GuiUtilEmail {
            get {
                return ResourceManager.GetString("GuiUtilEmail", resourceCulture);
            }
        }
        
        internal static string GuiUtilExpires {
            get {
                return ResourceManager.GetString("GuiUtilExpires", resourceCulture);
            }
        }
        
        internal static string GuiUtilGroupCertInformation {
            get {
                return ResourceManager.GetString("GuiUtilGroupCertInformation", resourceCulture);
            }
        }
        
        internal static string GuiUtilMaxAllocation {
            get {
                return ResourceManager.GetString("GuiUtilMaxAllocation", resourceCulture);
            }
        }
        
        internal static string GuiUtilMaxUsers {
            get {
                return ResourceManager.GetString("GuiUtilMaxUsers", resourceCulture);
            }
        }
        
        internal static string GuiUtilNoActivation {
            get {
                return ResourceManager.GetString("GuiUtilNoActivation", resourceCulture);
            }
        }
        
        internal static string GuiUtilNoCert {
            get {
                return ResourceManager.GetString("GuiUtilNoCert", resourceCulture);
            }
        }
        
        internal static string GuiUtilNoGroupCert {
            get {
                return ResourceManager.GetString("GuiUtilNoGroupCert", resourceCulture);
            }
        }
        
        internal static string GuiUtilNoServerInformation {
            get {
                return ResourceManager.GetString("GuiUtilNoServerInformation", resourceCulture);
            }
        }
        
        internal static string GuiUtilNotLicensed {
            get {
                return ResourceManager.GetString("GuiUtilNotLicensed", resourceCulture);
            }
        }
        
        internal static string GuiUtilOrganization {
            get {
                return ResourceManager.GetString("GuiUtilOrganization", resourceCulture);
            }
        }
        
        internal static string GuiUtilPlatform {
            get {
                return ResourceManager.GetString("GuiUtilPlatform", resourceCulture);
            }
        }
        
        internal static string GuiUtilPort {
            get {
                return ResourceManager.GetString("GuiUtilPort", resourceCulture);
            }
        }
        
        internal static string GuiUtilProcessor {
            get {
                return ResourceManager.GetString("GuiUtilProcessor", resourceCulture);
            }
        }
        
        internal static string GuiUtilRegisteredTo {
            get {
                return ResourceManager.GetString("GuiUtilRegisteredTo", resourceCulture);
            }
        }
        
        internal static string GuiUtilReportServerExpiry {
            get {
                return ResourceManager.GetString("GuiUtilReportServerExpiry", resourceCulture);
            }
        }
        
        internal static string GuiUtilServerInformation {
            get {
                return ResourceManager.GetString("GuiUtilServerInformation", resourceCulture);
            }
        }
        
        internal static string GuiUtilServerInformationUnavailableMirrorUser {
            get {
                return ResourceManager.GetString("GuiUtilServerInformationUnavailableMirrorUser", resourceCulture);
            }
        }
        
        internal static string GuiUtilServerInformationUnavailableStorageAdmin {
            get {
                return ResourceManager.GetString("GuiUtilServerInformationUnavailableStorageAdmin", resourceCulture);
            }
        }
        
        internal static string GuiUtilState {
            get {
                return ResourceManager.GetString("GuiUtilState", resourceCulture);
            }
        }
        
        internal static string GuiUtilUnlimited {
            get {
                return ResourceManager.GetString("GuiUtilUnlimited", resourceCulture);
            }
        }
        
        internal static string GuiUtilValidFrom {
            get {
                return ResourceManager.GetString("GuiUtilValidFrom", resourceCulture);
            }
        }
        
        internal static string GuiUtilValidTo {
            get {
                return ResourceManager.GetString("GuiUtilValidTo", resourceCulture);
            }
        }
        
        internal static string GuiUtilVersion {
            get {
                return ResourceManager.GetString("GuiUtilVersion", resourceCulture);
            }
        }
        
        internal static string Hourly {
            get {
                return ResourceManager.GetString("Hourly", resourceCulture);
            }
        }
        
        internal static string HourlyScheduleText {
            get {
                return ResourceManager.GetString("HourlyScheduleText", resourceCulture);
            }
        }
        
        internal static string HSM {
            get {
                return ResourceManager.GetString("HSM", resourceCulture);
            }
        }
        
        internal static string HSM_Enabled {
            get {
                return ResourceManager.GetString("HSM_Enabled", resourceCulture);
            }
        }
        
        internal static string HTML_Backup_Message {
            get {
                return ResourceManager.GetString("HTML_Backup_Message", resourceCulture);
            }
        }
        
        internal static string Id {
            get {
                return ResourceManager.GetString("Id", resourceCulture);
            }
        }
        
        internal static string Info_Group_Admin {
            get {
                return ResourceManager.GetString("Info_Group_Admin", resourceCulture);
            }
        }
        
        internal static string Info_users_exceeding_account {
            get {
                return ResourceManager.GetString("Info_users_exceeding_account", resourceCulture);
            }
        }
        
        internal static string IntegrityCheckQueued {
            get {
                return ResourceManager.GetString("IntegrityCheckQueued", resourceCulture);
            }
        }
        
        internal static string IntegrityCheckStarted {
            get {
                return ResourceManager.GetString("IntegrityCheckStarted", resourceCulture);
            }
        }
        
        internal static string LastBackupDate {
            get {
                return ResourceManager.GetString("LastBackupDate", resourceCulture);
            }
        }
        
        internal static string LastDay {
            get {
                return ResourceManager.GetString("LastDay", resourceCulture);
            }
        }
        
        internal static string LastIP {
            get {
                return ResourceManager.GetString("LastIP", resourceCulture);
            }
        }
        
        internal static string Licence {
            get {
                return ResourceManager.GetString("Licence", resourceCulture);
            }
        }
        
        internal static string Licences {
            get {
                return ResourceManager.GetString("Licences", resourceCulture);
            }
        }
        
        internal static string Lics_are_available {
            get {
                return ResourceManager.GetString("Lics_are_available", resourceCulture);
            }
        }
        
        internal static string Lics_instructions {
            get {
                return ResourceManager.GetString("Lics_instructions", resourceCulture);
            }
        }
        
        internal static string Lics_warning {
            get {
                return ResourceManager.GetString("Lics_warning", resourceCulture);
            }
        }
        
        internal static string Limit {
            get {
                return ResourceManager.GetString("Limit", resourceCulture);
            }
        }
        
        internal static string Limited_to {
            get {
                return ResourceManager.GetString("Limited_to", resourceCulture);
            }
        }
        
        internal static string ListCustomizeColumnsColumn {
            get {
                return ResourceManager.GetString("ListCustomizeColumnsColumn", resourceCulture);
            }
        }
        
        internal static string Location_for_new_accounts {
            get {
                return ResourceManager.GetString("Location_for_new_accounts", resourceCulture);
            }
        }
        
        internal static string LockStorageServer {
            get {
                return ResourceManager.GetString("LockStorageServer", resourceCulture);
            }
        }
        
        internal static string Lotus_Domino_5 {
            get {
                return ResourceManager.GetString("Lotus_Domino_5", resourceCulture);
            }
        }
        
        internal static string Lotus_Domino_6_5 {
            get {
                return ResourceManager.GetString("Lotus_Domino_6.5", resourceCulture);
            }
        }
        
        internal static string Max_Limit {
            get {
                return ResourceManager.GetString("Max_Limit", resourceCulture);
            }
        }
        
        internal static string Max_Total {
            get {
                return ResourceManager.GetString("Max_Total", resourceCulture);
            }
        }
        
        internal static string Max_Users {
            get {
                return ResourceManager.GetString("Max_Users", resourceCulture);
            }
        }
        
        internal static string Messages {
            get {
                return ResourceManager.GetString("Messages", resourceCulture);
            }
        }
        
        internal static string Mirror_Enabled {
            get {
                return ResourceManager.GetString("Mirror_Enabled", resourceCulture);
            }
        }
        
        internal static string Mirror_Group {
            get {
                return ResourceManager.GetString("Mirror_Group", resourceCulture);
            }
        }
        
        internal static string Mirror_Priority {
            get {
                return ResourceManager.GetString("Mirror_Priority", resourceCulture);
            }
        }
        
        internal static string Mirror_Shedule {
            get {
                return ResourceManager.GetString("Mirror_Shedule", resourceCulture);
            }
        }
        
        internal static string Mirror_Shedule_Message {
            get {
                return ResourceManager.GetString("Mirror_Shedule_Message", resourceCulture);
            }
        }
        
        internal static string Mirror_Warning {
            get {
                return ResourceManager.GetString("Mirror_Warning", resourceCulture);
            }
        }
        
        internal static string Mirroring {
            get {
                return ResourceManager.GetString("Mirroring", resourceCulture);
            }
        }
        
        internal static string Month_Ends {
            get {
                return ResourceManager.GetString("Month_Ends", resourceCulture);
            }
        }
        
        internal static string Month_Ends_To_Keep {
            get {
                return ResourceManager.GetString("Month_Ends_To_Keep", resourceCulture);
            }
        }
        
        internal static string Monthly {
            get {
                return ResourceManager.GetString("Monthly", resourceCulture);
            }
        }
        
        internal static string MonthlyScheduleText {
            get {
                return ResourceManager.GetString("MonthlyScheduleText", resourceCulture);
            }
        }
        
        internal static string MS_Exchange_Server {
            get {
                return ResourceManager.GetString("MS_Exchange_Server", resourceCulture);
            }
        }
        
        internal static string MS_SQL_Server {
            get {
                return ResourceManager.GetString("MS_SQL_Server", resourceCulture);
            }
        }
        
        internal static string Name {
            get {
                return ResourceManager.GetString("Name", resourceCulture);
            }
        }
        
        internal static string NameServer_Waring {
            get {
                return ResourceManager.GetString("NameServer_Waring", resourceCulture);
            }
        }
        
        internal static string No {
            get {
                return ResourceManager.GetString("No", resourceCulture);
            }
        }
        
        internal static string None {
            get {
                return ResourceManager.GetString("None", resourceCulture);
            }
        }
        
        internal static string Note_Location_for_New_Accounts {
            get {
                return ResourceManager.GetString("Note_Location_for_New_Accounts", resourceCulture);
            }
        }
        
        internal static string Note_the_location_must_be_related_to_a_pool_selected_above {
            get {
                return ResourceManager.GetString("Note_the_location_must_be_related_to_a_pool_selected_above", resourceCulture);
            }
        }
        
        internal static string Notification {
            get {
                return ResourceManager.GetString("Notification", resourceCulture);
            }
        }
        
        internal static string Novell {
            get {
                return ResourceManager.GetString("Novell", resourceCulture);
            }
        }
        
        internal static string Now {
            get {
                return ResourceManager.GetString("Now", resourceCulture);
            }
        }
        
        internal static string On_Disk {
            get {
                return ResourceManager.GetString("On_Disk", resourceCulture);
            }
        }
        
        internal static string Once {
            get {
                return ResourceManager.GetString("Once", resourceCulture);
            }
        }
        
        internal static string OnceScheduleText {
            get {
                return ResourceManager.GetString("OnceScheduleText", resourceCulture);
            }
        }
        
        internal static string Open_File_Manager {
            get {
                return ResourceManager.GetString("Open_File_Manager", resourceCulture);
            }
        }
        
        internal static string Oracle_8i {
            get {
                return ResourceManager.GetString("Oracle_8i", resourceCulture);
            }
        }
        
        internal static string Oracle_9i {
            get {
                return ResourceManager.GetString("Oracle_9i", resourceCulture);
            }
        }
        
        internal static string Over_Limit_Notification {
            get {
                return ResourceManager.GetString("Over_Limit_Notification", resourceCulture);
            }
        }
        
        internal static string Over_Spill {
            get {
                return ResourceManager.GetString("Over_Spill", resourceCulture);
            }
        }
        
        internal static string Overlimit {
            get {
                return ResourceManager.GetString("Overlimit", resourceCulture);
            }
        }
        
        internal static string OverrideServerIpWarning {
            get {
                return ResourceManager.GetString("OverrideServerIpWarning", resourceCulture);
            }
        }
        
        internal static string Owner {
            get {
                return ResourceManager.GetString("Owner", resourceCulture);
            }
        }
        
        internal static string Parameters {
            get {
                return ResourceManager.GetString("Parameters", resourceCulture);
            }
        }
        
        internal static string ParametersLabel {
            get {
                return ResourceManager.GetString("ParametersLabel", resourceCulture);
            }
        }
        
        internal static string ParametersNone {
            get {
                return ResourceManager.GetString("ParametersNone", resourceCulture);
            }
        }
        
        internal static string Person {
            get {
                return ResourceManager.GetString("Person", resourceCulture);
            }
        }
        
        internal static string Plugins {
            get {
                return ResourceManager.GetString("Plugins", resourceCulture);
            }
        }
        
        internal static string Prevent_files_backed_up {
            get {
                return ResourceManager.GetString("Prevent_files_backed_up", resourceCulture);
            }
        }
        
        internal static string Profiling {
            get {
                return ResourceManager.GetString("Profiling", resourceCulture);
            }
        }
        
        internal static string ProxyAuthEmpty {
            get {
                return ResourceManager.GetString("ProxyAuthEmpty", resourceCulture);
            }
        }
        
        internal static string ProxyAuthHasSpaces {
            get {
                return ResourceManager.GetString("ProxyAuthHasSpaces", resourceCulture);
            }
        }
        
        internal static string ProxyHostEmpty {
            get {
                return ResourceManager.GetString("ProxyHostEmpty", resourceCulture);
            }
        }
        
        internal static string ProxyHostHasSpaces {
            get {
                return ResourceManager.GetString("ProxyHostHasSpaces", resourceCulture);
            }
        }
        
        internal static string ReadonlyGroupAdminsCanOnlyDeleteOwnReports {
            get {
                return ResourceManager.GetString("ReadonlyGroupAdminsCanOnlyDeleteOwnReports", resourceCulture);
            }
        }
        
        internal static string ReadonlyGroupAdminsCanOnlyModifyOwnReports {
            get {
                return ResourceManager.GetString("ReadonlyGroupAdminsCanOnlyModifyOwnReports", resourceCulture);
            }
        }
        
        internal static string RecurrencePatternFrameTitle {
            get {
                return ResourceManager.GetString("RecurrencePatternFrameTitle", resourceCulture);
            }
        }
        
        internal static string RecurrenceRangeFrameTitle {
            get {
                return ResourceManager.GetString("RecurrenceRangeFrameTitle", resourceCulture);
            }
        }
        
        internal static string RefreshReportProperties {
            get {
                return ResourceManager.GetString("RefreshReportProperties", resourceCulture);
            }
        }
        
        internal static string Registered_group_disabled_on {
            get {
                return ResourceManager.GetString("Registered_group_disabled_on", resourceCulture);
            }
        }
        
        internal static string Remaining {
            get {
                return ResourceManager.GetString("Remaining", resourceCulture);
            }
        }
        
        internal static string Remove_group_question {
            get {
                return ResourceManager.GetString("Remove_group_question", resourceCulture);
            }
        }
        
        internal static string ReportAdditionalHelpLabel {
            get {
                return ResourceManager.GetString("ReportAdditionalHelpLabel", resourceCulture);
            }
        }
        
        internal static string ReportAdditionalLabel {
            get {
                return ResourceManager.GetString("ReportAdditionalLabel", resourceCulture);
            }
        }
        
        internal static string ReportAttachmentsLabel {
            get {
                return ResourceManager.GetString("ReportAttachmentsLabel", resourceCulture);
            }
        }
        
        internal static string ReportCategoryFrameTitle {
            get {
                return ResourceManager.GetString("ReportCategoryFrameTitle", resourceCulture);
            }
        }
        
        internal static string ReportCategoryHasWrongFormat {
            get {
                return ResourceManager.GetString("ReportCategoryHasWrongFormat", resourceCulture);
            }
        }
        
        internal static string ReportCategoryLabel {
            get {
                return ResourceManager.GetString("ReportCategoryLabel", resourceCulture);
            }
        }
        
        internal static string ReportCategoryPrompt {
            get {
                return ResourceManager.GetString("ReportCategoryPrompt", resourceCulture);
            }
        }
        
        internal static string ReportConfigurationTitle {
            get {
                return ResourceManager.GetString("ReportConfigurationTitle", resourceCulture);
            }
        }
        
        internal static string ReportDaysOfMonthInvalid {
            get {
                return ResourceManager.GetString("ReportDaysOfMonthInvalid", resourceCulture);
            }
        }
        
        internal static string ReportDaysOfMonthNonNumeric {
            get {
                return ResourceManager.GetString("ReportDaysOfMonthNonNumeric", resourceCulture);
            }
        }
        
        internal static string ReportDeliveryFrameTitle {
            get {
                return ResourceManager.GetString("ReportDeliveryFrameTitle", resourceCulture);
            }
        }
        
        internal static string ReportDeliveryStepDesc {
            get {
                return ResourceManager.GetString("ReportDeliveryStepDesc", resourceCulture);
            }
        }
        
        internal static string ReportDeliveryStepName {
            get {
                return ResourceManager.GetString("ReportDeliveryStepName", resourceCulture);
            }
        }
        
        internal static string ReportDeliveryWarning {
            get {
                return ResourceManager.GetString("ReportDeliveryWarning", resourceCulture);
            }
        }
        
        internal static string ReportDetailsDescLabel {
            get {
                return ResourceManager.GetString("ReportDetailsDescLabel", resourceCulture);
            }
        }
        
        internal static string ReportDetailsFrameTitle {
            get {
                return ResourceManager.GetString("ReportDetailsFrameTitle", resourceCulture);
            }
        }
        
        internal static string ReportDetailsNameLabel {
            get {
                return ResourceManager.GetString("ReportDetailsNameLabel", resourceCulture);
            }
        }
        
        internal static string ReportDetailsNamePrompt {
            get {
                return ResourceManager.GetString("ReportDetailsNamePrompt", resourceCulture);
            }
        }
        
        internal static string ReportDetailsStepDesc {
            get {
                return ResourceManager.GetString("ReportDetailsStepDesc", resourceCulture);
            }
        }
        
        internal static string ReportDetailsStepName {
            get {
                return ResourceManager.GetString("ReportDetailsStepName", resourceCulture);
            }
        }
        
        internal static string ReportDisabledLabel {
            get {
                return ResourceManager.GetString("ReportDisabledLabel", resourceCulture);
            }
        }
        
        internal static string ReportEmailNowLabel {
            get {
                return ResourceManager.GetString("ReportEmailNowLabel", resourceCulture);
            }
        }
        
        internal static string ReportEnabledLabel {
            get {
                return ResourceManager.GetString("ReportEnabledLabel", resourceCulture);
            }
        }
        
        internal static string ReportEnableLabel {
            get {
                return ResourceManager.GetString("ReportEnableLabel", resourceCulture);
            }
        }
        
        internal static string ReportFile {
            get {
                return ResourceManager.GetString("ReportFile", resourceCulture);
            }
        }
        
        internal static string ReportFrequencySelectionWarning {
            get {
                return ResourceManager.GetString("ReportFrequencySelectionWarning", resourceCulture);
            }
        }
        
        internal static string ReportFromLabel {
            get {
                return ResourceManager.GetString("ReportFromLabel", resourceCulture);
            }
        }
        
        internal static string ReportNoneLabel {
            get {
                return ResourceManager.GetString("ReportNoneLabel", resourceCulture);
            }
        }
        
        internal static string ReportNotSent {
            get {
                return ResourceManager.GetString("ReportNotSent", resourceCulture);
            }
        }
        
        internal static string ReportParameters {
            get {
                return ResourceManager.GetString("ReportParameters", resourceCulture);
            }
        }
        
        internal static string ReportParametersPrompt {
            get {
                return ResourceManager.GetString("ReportParametersPrompt", resourceCulture);
            }
        }
        
        internal static string ReportParamsDateFormatInvalid {
            get {
                return ResourceManager.GetString("ReportParamsDateFormatInvalid", resourceCulture);
            }
        }
        
        internal static string ReportParamsDateTimeFormatInvalid {
            get {
                return ResourceManager.GetString("ReportParamsDateTimeFormatInvalid", resourceCulture);
            }
        }
        
        internal static string ReportParamsStepDesc {
            get {
                return ResourceManager.GetString("ReportParamsStepDesc", resourceCulture);
            }
        }
        
        internal static string ReportParamsStepName {
            get {
                return ResourceManager.GetString("ReportParamsStepName", resourceCulture);
            }
        }
        
        internal static string ReportParamsStringFormatInvalid {
            get {
                return ResourceManager.GetString("ReportParamsStringFormatInvalid", resourceCulture);
            }
        }
        
        internal static string ReportParamsTimeFormatInvalid {
            get {
                return ResourceManager.GetString("ReportParamsTimeFormatInvalid", resourceCulture);
            }
        }
        
        internal static string ReportScheduleLabel {
            get {
                return ResourceManager.GetString("ReportScheduleLabel", resourceCulture);
            }
        }
        
        internal static string ReportScheduleStepDesc {
            get {
                return ResourceManager.GetString("ReportScheduleStepDesc", resourceCulture);
            }
        }
        
        internal static string ReportScheduleStepName {
            get {
                return ResourceManager.GetString("ReportScheduleStepName", resourceCulture);
            }
        }
        
        internal static string ReportSentSuccessfully {
            get {
                return ResourceManager.GetString("ReportSentSuccessfully", resourceCulture);
            }
        }
        
        internal static string ReportServerFetchedData {
            get {
                return ResourceManager.GetString("ReportServerFetchedData", resourceCulture);
            }
        }
        
        internal static string ReportServerPropertiesTitle {
            get {
                return ResourceManager.GetString("ReportServerPropertiesTitle", resourceCulture);
            }
        }
        
        internal static string ReportServerRestarted {
            get {
                return ResourceManager.GetString("ReportServerRestarted", resourceCulture);
            }
        }
        
        internal static string ReportSettingsChangedLabel {
            get {
                return ResourceManager.GetString("ReportSettingsChangedLabel", resourceCulture);
            }
        }
        
        internal static string ReportStatusLabel {
            get {
                return ResourceManager.GetString("ReportStatusLabel", resourceCulture);
            }
        }
        
        internal static string ReportSubjectLabel {
            get {
                return ResourceManager.GetString("ReportSubjectLabel", resourceCulture);
            }
        }
        
        internal static string ReportTemplateFrameTitle {
            get {
                return ResourceManager.GetString("ReportTemplateFrameTitle", resourceCulture);
            }
        }
        
        internal static string ReportTemplateLabel {
            get {
                return ResourceManager.GetString("ReportTemplateLabel", resourceCulture);
            }
        }
        
        internal static string ReportTemplatePrompt {
            get {
                return ResourceManager.GetString("ReportTemplatePrompt", resourceCulture);
            }
        }
        
        internal static string ReportTemplatePropertiesTitle {
            get {
                return ResourceManager.GetString("ReportTemplatePropertiesTitle", resourceCulture);
            }
        }
        
        internal static string ReportTemplates {
            get {
                return ResourceManager.GetString("ReportTemplates", resourceCulture);
            }
        }
        
        internal static string ReportToLabel {
            get {
                return ResourceManager.GetString("ReportToLabel", resourceCulture);
            }
        }
        
        internal static string Role {
            get {
                return ResourceManager.GetString("Role", resourceCulture);
            }
        }
        
        internal static string RunReportNow {
            get {
                return ResourceManager.GetString("RunReportNow", resourceCulture);
            }
        }
        
        internal static string SavingPerc {
            get {
                return ResourceManager.GetString("SavingPerc", resourceCulture);
            }
        }
        
        internal static string SavingSize {
            get {
                return ResourceManager.GetString("SavingSize", resourceCulture);
            }
        }
        
        internal static string Schedule {
            get {
                return ResourceManager.GetString("Schedule", resourceCulture);
            }
        }
        
        internal static string ScheduleBrowseLabel {
            get {
                return ResourceManager.GetString("ScheduleBrowseLabel", resourceCulture);
            }
        }
        
        internal static string ScheduleDayOfWeekInvalidError {
            get {
                return ResourceManager.GetString("ScheduleDayOfWeekInvalidError", resourceCulture);
            }
        }
        
        internal static string ScheduledReports {
            get {
                return ResourceManager.GetString("ScheduledReports", resourceCulture);
            }
        }
        
        internal static string ScheduleEndAfterDateLabel {
            get {
                return ResourceManager.GetString("ScheduleEndAfterDateLabel", resourceCulture);
            }
        }
        
        internal static string ScheduleEndAfterLabel {
            get {
                return ResourceManager.GetString("ScheduleEndAfterLabel", resourceCulture);
            }
        }
        
        internal static string ScheduleEndDateFormatInvalidError {
            get {
                return ResourceManager.GetString("ScheduleEndDateFormatInvalidError", resourceCulture);
            }
        }
        
        internal static string ScheduleEndDateOccurrencesNotNumeric {
            get {
                return ResourceManager.GetString("ScheduleEndDateOccurrencesNotNumeric", resourceCulture);
            }
        }
        
        internal static string ScheduleEndDatePrompt {
            get {
                return ResourceManager.GetString("ScheduleEndDatePrompt", resourceCulture);
            }
        }
        
        internal static string ScheduleEndTimeFormatInvalidError {
            get {
                return ResourceManager.GetString("ScheduleEndTimeFormatInvalidError", resourceCulture);
            }
        }
        
        internal static string ScheduleEndTimeLabel {
            get {
                return ResourceManager.GetString("ScheduleEndTimeLabel", resourceCulture);
            }
        }
        
        internal static string ScheduleEndTimeLabelSuffix {
            get {
                return ResourceManager.GetString("ScheduleEndTimeLabelSuffix", resourceCulture);
            }
        }
        
        internal static string ScheduleNoEndDateLabel {
            get {
                return ResourceManager.GetString("ScheduleNoEndDateLabel", resourceCulture);
            }
        }
        
        internal static string ScheduleOccurrencesLabel {
            get {
                return ResourceManager.GetString("ScheduleOccurrencesLabel", resourceCulture);
            }
        }
        
        internal static string Scheduler {
            get {
                return ResourceManager.GetString("Scheduler", resourceCulture);
            }
        }
        
        internal static string ScheduleStartDateFormatInvalidError {
            get {
                return ResourceManager.GetString("ScheduleStartDateFormatInvalidError", resourceCulture);
            }
        }
        
        internal static string ScheduleStartDateLabel {
            get {
                return ResourceManager.GetString("ScheduleStartDateLabel", resourceCulture);
            }
        }
        
        internal static string ScheduleStartDatePrompt {
            get {
                return ResourceManager.GetString("ScheduleStartDatePrompt", resourceCulture);
            }
        }
        
        internal static string ScheduleStartTimeFormatInvalidError {
            get {
                return ResourceManager.GetString("ScheduleStartTimeFormatInvalidError", resourceCulture);
            }
        }
        
        internal static string ScheduleStartTimeLabel {
            get {
                return ResourceManager.GetString("ScheduleStartTimeLabel", resourceCulture);
            }
        }
        
        internal static string Script {
            get {
                return ResourceManager.GetString("Script", resourceCulture);
            }
        }
        
        internal static string SecurID {
            get {
                return ResourceManager.GetString("SecurID", resourceCulture);
            }
        }
        
        internal static string Select_Group_or_Collection {
            get {
                return ResourceManager.GetString("Select_Group_or_Collection", resourceCulture);
            }
        }
        
        internal static string Select_Role {
            get {
                return ResourceManager.GetString("Select_Role", resourceCulture);
            }
        }
        
        internal static string SelectCategoryStepDesc {
            get {
                return ResourceManager.GetString("SelectCategoryStepDesc", resourceCulture);
            }
        }
        
        internal static string SelectCategoryStepName {
            get {
                return ResourceManager.GetString("SelectCategoryStepName", resourceCulture);
            }
        }
        
        internal static string SelectReportStepDesc {
            get {
                return ResourceManager.GetString("SelectReportStepDesc", resourceCulture);
            }
        }
        
        internal static string SelectReportStepName {
            get {
                return ResourceManager.GetString("SelectReportStepName", resourceCulture);
            }
        }
        
        internal static string Server_Edition {
            get {
                return ResourceManager.GetString("Server_Edition", resourceCulture);
            }
        }

        internal static string SettingsFolder {
            get {
                return ResourceManager.GetString("SettingsFolder", resourceCulture);
            }
        }

        internal static string SharePoint {
            get {
                return ResourceManager.GetString("SharePoint", resourceCulture);
            }
        }
        
        internal static string ShowTemplateProperties {
            get {
                return ResourceManager.GetString("ShowTemplateProperties", resourceCulture);
            }
        }
        
        internal static string Signing {
            get {
                return ResourceManager.GetString("Signing", resourceCulture);
            }
        }
        
        internal static string Sims {
            get {
                return ResourceManager.GetString("Sims", resourceCulture);
            }
        }
        
        internal static string Size {
            get {
                return ResourceManager.GetString("Size", resourceCulture);
            }
        }
        
        internal static string SmtpHostLabel {
            get {
                return ResourceManager.GetString("SmtpHostLabel", resourceCulture);
            }
        }
        
        internal static string SmtpPasswordAgainLabel {
            get {
                return ResourceManager.GetString("SmtpPasswordAgainLabel", resourceCulture);
            }
        }
        
        internal static string SmtpPasswordLabel {
            get {
                return ResourceManager.GetString("SmtpPasswordLabel", resourceCulture);
            }
        }
        
        internal static string SmtpPortLabel {
            get {
                return ResourceManager.GetString("SmtpPortLabel", resourceCulture);
            }
        }
        
        internal static string SmtpSettingsWarning {
            get {
                return ResourceManager.GetString("SmtpSettingsWarning", resourceCulture);
            }
        }
        
        internal static string SmtpSettingsWarningLabel {
            get {
                return ResourceManager.GetString("SmtpSettingsWarningLabel", resourceCulture);
            }
        }
        
        internal static string SmtpTableFrameTitle {
            get {
                return ResourceManager.GetString("SmtpTableFrameTitle", resourceCulture);
            }
        }
        
        internal static string SmtpTestFailed {
            get {
                return ResourceManager.GetString("SmtpTestFailed", resourceCulture);
            }
        }
        
        internal static string SmtpTestSettingsLabel {
            get {
                return ResourceManager.GetString("SmtpTestSettingsLabel", resourceCulture);
            }
        }
        
        internal static string SmtpTestSuccessful {
            get {
                return ResourceManager.GetString("SmtpTestSuccessful", resourceCulture);
            }
        }
        
        internal static string SmtpUsernameLabel {
            get {
                return ResourceManager.GetString("SmtpUsernameLabel", resourceCulture);
            }
        }
        
        internal static string SnapshotRestoreQueued {
            get {
                return ResourceManager.GetString("SnapshotRestoreQueued", resourceCulture);
            }
        }
        
        internal static string SnapshotRestoreStarted {
            get {
                return ResourceManager.GetString("SnapshotRestoreStarted", resourceCulture);
            }
        }
        
        internal static string SpecificReportProperties {
            get {
                return ResourceManager.GetString("SpecificReportProperties", resourceCulture);
            }
        }
        
        internal static string SplashTextColor {
            get {
                return ResourceManager.GetString("SplashTextColor", resourceCulture);
            }
        }
        
        internal static string SSDown_Shedule_Message {
            get {
                return ResourceManager.GetString("SSDown_Shedule_Message", resourceCulture);
            }
        }
        
        internal static string Standard {
            get {
                return ResourceManager.GetString("Standard", resourceCulture);
            }
        }
        
        internal static string StdAtLabel {
            get {
                return ResourceManager.GetString("StdAtLabel", resourceCulture);
            }
        }
        
        internal static string StdDailyLabel {
            get {
                return ResourceManager.GetString("StdDailyLabel", resourceCulture);
            }
        }
        
        internal static string StdDailyOverThreshold {
            get {
                return ResourceManager.GetString("StdDailyOverThreshold", resourceCulture);
            }
        }
        
        internal static string StdDayOfMonthHourText {
            get {
                return ResourceManager.GetString("StdDayOfMonthHourText", resourceCulture);
            }
        }
        
        internal static string StdDayOfMonthLabel {
            get {
                return ResourceManager.GetString("StdDayOfMonthLabel", resourceCulture);
            }
        }
        
        internal static string StdDayOfMonthText {
            get {
                return ResourceManager.GetString("StdDayOfMonthText", resourceCulture);
            }
        }
        
        internal static string StdDaysBeforeLabel {
            get {
                return ResourceManager.GetString("StdDaysBeforeLabel", resourceCulture);
            }
        }
        
        internal static string StdDiskSpaceLabel {
            get {
                return ResourceManager.GetString("StdDiskSpaceLabel", resourceCulture);
            }
        }
        
        internal static string StdExpiryDailyText {
            get {
                return ResourceManager.GetString("StdExpiryDailyText", resourceCulture);
            }
        }
        
        internal static string StdExpiryOnceText {
            get {
                return ResourceManager.GetString("StdExpiryOnceText", resourceCulture);
            }
        }
        
        internal static string StdFrequencyLabel {
            get {
                return ResourceManager.GetString("StdFrequencyLabel", resourceCulture);
            }
        }
        
        internal static string Stdh00Label {
            get {
                return ResourceManager.GetString("Stdh00Label", resourceCulture);
            }
        }
        
        internal static string StdLastDayOfMonthLabel {
            get {
                return ResourceManager.GetString("StdLastDayOfMonthLabel", resourceCulture);
            }
        }
        
        internal static string StdNotApplicable {
            get {
                return ResourceManager.GetString("StdNotApplicable", resourceCulture);
            }
        }
        
        internal static string StdOnceLabel {
            get {
                return ResourceManager.GetString("StdOnceLabel", resourceCulture);
            }
        }
        
        internal static string StdReportConfigLabel {
            get {
                return ResourceManager.GetString("StdReportConfigLabel", resourceCulture);
            }
        }
        
        internal static string StdScheduleHeaderLabel {
            get {
                return ResourceManager.GetString("StdScheduleHeaderLabel", resourceCulture);
            }
        }
        
        internal static string StdSelectedDayWarning {
            get {
                return ResourceManager.GetString("StdSelectedDayWarning", resourceCulture);
            }
        }
        
        internal static string StdSmtpSettingsWarning {
            get {
                return ResourceManager.GetString("StdSmtpSettingsWarning", resourceCulture);
            }
        }
        
        internal static string StdUnknownReportInfoWarning {
            get {
                return ResourceManager.GetString("StdUnknownReportInfoWarning", resourceCulture);
            }
        }
        
        internal static string Storage_is_limited_by_the_SP_Activation {
            get {
                return ResourceManager.GetString("Storage_is_limited_by_the_SP_Activation", resourceCulture);
            }
        }
        
        internal static string Storage_Limit {
            get {
                return ResourceManager.GetString("Storage_Limit", resourceCulture);
            }
        }
        
        internal static string Storage_Platform_Default {
            get {
                return ResourceManager.GetString("Storage_Platform_Default", resourceCulture);
            }
        }
        
        internal static string Sybase {
            get {
                return ResourceManager.GetString("Sybase", resourceCulture);
            }
        }
        
        internal static string System_State_Backup {
            get {
                return ResourceManager.GetString("System_State_Backup", resourceCulture);
            }
        }
        
        internal static string System_State_WBadmin {
            get {
                return ResourceManager.GetString("System_State_WBadmin", resourceCulture);
            }
        }
        
        internal static string Tel_no {
            get {
                return ResourceManager.GetString("Tel_no", resourceCulture);
            }
        }
        
        internal static string Telephone {
            get {
                return ResourceManager.GetString("Telephone", resourceCulture);
            }
        }
        
        internal static string Telephone_and_Email {
            get {
                return ResourceManager.GetString("Telephone_and_Email", resourceCulture);
            }
        }
        
        internal static string Template {
            get {
                return ResourceManager.GetString("Template", resourceCulture);
            }
        }
        
        internal static string Test_URL {
            get {
                return ResourceManager.GetString("Test_URL", resourceCulture);
            }
        }
        
        internal static string This_is_eval_group {
            get {
                return ResourceManager.GetString("This_is_eval_group", resourceCulture);
            }
        }
        
        internal static string This_registered_group {
            get {
                return ResourceManager.GetString("This_registered_group", resourceCulture);
            }
        }
        
        internal static string Total {
            get {
                return ResourceManager.GetString("Total", resourceCulture);
            }
        }
        
        internal static string Type {
            get {
                return ResourceManager.GetString("Type", resourceCulture);
            }
        }
        
        internal static string TypeReg {
            get {
                return ResourceManager.GetString("TypeReg", resourceCulture);
            }
        }
        
        internal static string Uid {
            get {
                return ResourceManager.GetString("Uid", resourceCulture);
            }
        }
        
        internal static string UNC {
            get {
                return ResourceManager.GetString("UNC", resourceCulture);
            }
        }
        
        internal static string Unknown_Plugin {
            get {
                return ResourceManager.GetString("Unknown_Plugin", resourceCulture);
            }
        }
        
        internal static string UnknownDeliveryTypeError {
            get {
                return ResourceManager.GetString("UnknownDeliveryTypeError", resourceCulture);
            }
        }
        
        internal static string UnknownReportFrequencyWarning {
            get {
                return ResourceManager.GetString("UnknownReportFrequencyWarning", resourceCulture);
            }
        }
        
        internal static string UnlimitedLics {
            get {
                return ResourceManager.GetString("UnlimitedLics", resourceCulture);
            }
        }
        
        internal static string UnlockStorageServer {
            get {
                return ResourceManager.GetString("UnlockStorageServer", resourceCulture);
            }
        }
        
        internal static string Updates {
            get {
                return ResourceManager.GetString("Updates", resourceCulture);
            }
        }
        
        internal static string URL {
            get {
                return ResourceManager.GetString("URL", resourceCulture);
            }
        }
        
        internal static string Username {
            get {
                return ResourceManager.GetString("Username", resourceCulture);
            }
        }
        
        internal static string UseSSLLabel {
            get {
                return ResourceManager.GetString("UseSSLLabel", resourceCulture);
            }
        }
        
        internal static string Visible {
            get {
                return ResourceManager.GetString("Visible", resourceCulture);
            }
        }
        
        internal static string VMWare20 {
            get {
                return ResourceManager.GetString("VMWare20", resourceCulture);
            }
        }
        
        internal static string VMWare5 {
            get {
                return ResourceManager.GetString("VMWare5", resourceCulture);
            }
        }
        
        internal static string VMWare50 {
            get {
                return ResourceManager.GetString("VMWare50", resourceCulture);
            }
        }
        
        internal static string VMWareUl {
            get {
                return ResourceManager.GetString("VMWareUl", resourceCulture);
            }
        }
        
        internal static string VSS_Database {
            get {
                return ResourceManager.GetString("VSS_Database", resourceCulture);
            }
        }
        
        internal static string Web_Access {
            get {
                return ResourceManager.GetString("Web_Access", resourceCulture);
            }
        }
        
        internal static string Website {
            get {
                return ResourceManager.GetString("Website", resourceCulture);
            }
        }
        
        internal static string Weekly {
            get {
                return ResourceManager.GetString("Weekly", resourceCulture);
            }
        }
        
        internal static string WeeklyScheduleText {
            get {
                return ResourceManager.GetString("WeeklyScheduleText", resourceCulture);
            }
        }
        
        internal static string XmlRpcError {
            get {
                return ResourceManager.GetString("XmlRpcError", resourceCulture);
            }
        }
        
        internal static string XmlRpcFaultError {
            get {
                return ResourceManager.GetString("XmlRpcFaultError", resourceCulture);
            }
        }
        
        internal static string Yearly {
            get {
                return ResourceManager.GetString("Yearly", resourceCulture);
            }
        }
        
        internal static string YearlyScheduleText {
            get {
                return ResourceManager.GetString("YearlyScheduleText", resourceCulture);
            }
        }
        
        internal static string Yes {
            get {
                return ResourceManager.GetString("Yes", resourceCulture);
            }
        }
    }
}
