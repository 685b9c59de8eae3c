namespace DalsaTec.Gaea.Resources.Localization {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "18.0.0.0")]
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class Messages {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Messages() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("DalsaTec.Gaea.Resources.Localization.Messages", typeof(Messages).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string App_DispatcherUnhandledException_Msg {
            get {
                return ResourceManager.GetString("App_DispatcherUnhandledException_Msg", resourceCulture);
            }
        }
        
        public static string App_StartupFailure_Msg {
            get {
                return ResourceManager.GetString("App_StartupFailure_Msg", resourceCulture);
            }
        }
        
        public static string App_StartupFailure_Repair_Msg {
            get {
                return ResourceManager.GetString("App_StartupFailure_Repair_Msg", resourceCulture);
            }
        }
        
        public static string App_StartupFailure_Repair_Title {
            get {
                return ResourceManager.GetString("App_StartupFailure_Repair_Title", resourceCulture);
            }
        }
        
        public static string App_StartupFailure_Title {
            get {
                return ResourceManager.GetString("App_StartupFailure_Title", resourceCulture);
            }
        }
        
        public static string Authorize_ActivationFailed_Title {
            get {
                return ResourceManager.GetString("Authorize_ActivationFailed_Title", resourceCulture);
            }
        }
        
        public static string Authorize_ActivationSuccess_Msg {
            get {
                return ResourceManager.GetString("Authorize_ActivationSuccess_Msg", resourceCulture);
            }
        }
        
        public static string Authorize_ActivationSuccess_Title {
            get {
                return ResourceManager.GetString("Authorize_ActivationSuccess_Title", resourceCulture);
            }
        }

        public static string Authorize_DeleteOldLicense_Msg {
            get {
                return ResourceManager.GetString("Authorize_DeleteOldLicense_Msg", resourceCulture);
            }
        }
        
        public static string Authorize_DeleteOldLicense_Title {
            get {
                return ResourceManager.GetString("Authorize_DeleteOldLicense_Title", resourceCulture);
            }
        }
        
        public static string Authorize_DropOneFile {
            get {
                return ResourceManager.GetString("Authorize_DropOneFile", resourceCulture);
            }
        }
        
        public static string Authorize_DropValid {
            get {
                return ResourceManager.GetString("Authorize_DropValid", resourceCulture);
            }
        }
        
        public static string Authorize_Gaea1Key_Msg {
            get {
                return ResourceManager.GetString("Authorize_Gaea1Key_Msg", resourceCulture);
            }
        }
        
        public static string Authorize_Gaea1Key_Title {
            get {
                return ResourceManager.GetString("Authorize_Gaea1Key_Title", resourceCulture);
            }
        }
        
        public static string Authorize_ServerFailure_Msg {
            get {
                return ResourceManager.GetString("Authorize_ServerFailure_Msg", resourceCulture);
            }
        }
        
        public static string Authorize_ServerFailure_Title {
            get {
                return ResourceManager.GetString("Authorize_ServerFailure_Title", resourceCulture);
            }
        }
        
        public static string B_SaveCachedBuild_Failed_Msg {
            get {
                return ResourceManager.GetString("B_SaveCachedBuild_Failed_Msg", resourceCulture);
            }
        }
        
        public static string B_SaveCachedBuild_Failed_Title {
            get {
                return ResourceManager.GetString("B_SaveCachedBuild_Failed_Title", resourceCulture);
            }
        }
        
        public static string B_SaveCachedBuild_Footer {
            get {
                return ResourceManager.GetString("B_SaveCachedBuild_Footer", resourceCulture);
            }
        }
        
        public static string B_SaveCachedBuild_Msg {
            get {
                return ResourceManager.GetString("B_SaveCachedBuild_Msg", resourceCulture);
            }
        }
        
        public static string B_SaveCachedBuild_Title {
            get {
                return ResourceManager.GetString("B_SaveCachedBuild_Title", resourceCulture);
            }
        }

        public static string Compute_FailedToGetDevices_Msg {
            get {
                return ResourceManager.GetString("Compute_FailedToGetDevices_Msg", resourceCulture);
            }
        }
        
        public static string Compute_OptimalSettingsCreated_Msg {
            get {
                return ResourceManager.GetString("Compute_OptimalSettingsCreated_Msg", resourceCulture);
            }
        }
        
        public static string Compute_OptimalSettingsCreated_Title {
            get {
                return ResourceManager.GetString("Compute_OptimalSettingsCreated_Title", resourceCulture);
            }
        }
        
        public static string Compute_OptimalSettingsFailed_Msg {
            get {
                return ResourceManager.GetString("Compute_OptimalSettingsFailed_Msg", resourceCulture);
            }
        }
        
        public static string Compute_RestartGaea_Msg {
            get {
                return ResourceManager.GetString("Compute_RestartGaea_Msg", resourceCulture);
            }
        }
        
        public static string Compute_RestartGaea_Title {
            get {
                return ResourceManager.GetString("Compute_RestartGaea_Title", resourceCulture);
            }
        }

        public static string DialogTitle_Error {
            get {
                return ResourceManager.GetString("DialogTitle_Error", resourceCulture);
            }
        }
        
        public static string DialogTitle_SaveColorMap {
            get {
                return ResourceManager.GetString("DialogTitle_SaveColorMap", resourceCulture);
            }
        }

        public static string Graph_Delete_OtherElements_Msg {
            get {
                return ResourceManager.GetString("Graph_Delete_OtherElements_Msg", resourceCulture);
            }
        }
        
        public static string Graph_DeleteConfirm_Title {
            get {
                return ResourceManager.GetString("Graph_DeleteConfirm_Title", resourceCulture);
            }
        }

        public static string Graph_ExportConflict_PluginNodes_Msg {
            get {
                return ResourceManager.GetString("Graph_ExportConflict_PluginNodes_Msg", resourceCulture);
            }
        }
        
        public static string Graph_ExportConflict_PluginNodes_Title {
            get {
                return ResourceManager.GetString("Graph_ExportConflict_PluginNodes_Title", resourceCulture);
            }
        }
        
        public static string Graph_RenameNode_RenameVariable_Msg {
            get {
                return ResourceManager.GetString("Graph_RenameNode_RenameVariable_Msg", resourceCulture);
            }
        }
        
        public static string Graph_RenameNode_RenameVariable_Title {
            get {
                return ResourceManager.GetString("Graph_RenameNode_RenameVariable_Title", resourceCulture);
            }
        }
        
        public static string Graph_RenameNode_UpdateFilename_Msg {
            get {
                return ResourceManager.GetString("Graph_RenameNode_UpdateFilename_Msg", resourceCulture);
            }
        }
        
        public static string Graph_RenameNode_UpdateFilename_Title {
            get {
                return ResourceManager.GetString("Graph_RenameNode_UpdateFilename_Title", resourceCulture);
            }
        }

        public static string GraphArea_ConvertGroupToTab_Msg {
            get {
                return ResourceManager.GetString("GraphArea_ConvertGroupToTab_Msg", resourceCulture);
            }
        }
        
        public static string GraphArea_ConvertGroupToTab_Title {
            get {
                return ResourceManager.GetString("GraphArea_ConvertGroupToTab_Title", resourceCulture);
            }
        }
        
        public static string GraphArea_MoveTabItemsToGroup_Msg {
            get {
                return ResourceManager.GetString("GraphArea_MoveTabItemsToGroup_Msg", resourceCulture);
            }
        }
        
        public static string GraphArea_MoveTabItemsToGroup_Title {
            get {
                return ResourceManager.GetString("GraphArea_MoveTabItemsToGroup_Title", resourceCulture);
            }
        }

        public static string License_Deauthorize_Footer {
            get {
                return ResourceManager.GetString("License_Deauthorize_Footer", resourceCulture);
            }
        }
        
        public static string License_Deauthorize_Msg {
            get {
                return ResourceManager.GetString("License_Deauthorize_Msg", resourceCulture);
            }
        }
        
        public static string License_Deauthorize_Title {
            get {
                return ResourceManager.GetString("License_Deauthorize_Title", resourceCulture);
            }
        }
        
        public static string License_RestartGaeaForLicenseServer_Msg {
            get {
                return ResourceManager.GetString("License_RestartGaeaForLicenseServer_Msg", resourceCulture);
            }
        }

        public static string MemoryCleanup_btnAll {
            get {
                return ResourceManager.GetString("MemoryCleanup_btnAll", resourceCulture);
            }
        }
        
        public static string MemoryCleanup_btnCompact {
            get {
                return ResourceManager.GetString("MemoryCleanup_btnCompact", resourceCulture);
            }
        }
        
        public static string MemoryCleanup_btnViewport {
            get {
                return ResourceManager.GetString("MemoryCleanup_btnViewport", resourceCulture);
            }
        }
        
        public static string MemoryCleanup_Text {
            get {
                return ResourceManager.GetString("MemoryCleanup_Text", resourceCulture);
            }
        }
        
        public static string MemoryCleanup_Title {
            get {
                return ResourceManager.GetString("MemoryCleanup_Title", resourceCulture);
            }
        }

        public static string Network_InvalidWorkers_Msg {
            get {
                return ResourceManager.GetString("Network_InvalidWorkers_Msg", resourceCulture);
            }
        }

        public static string Options_FactoryReset_Msg {
            get {
                return ResourceManager.GetString("Options_FactoryReset_Msg", resourceCulture);
            }
        }
        
        public static string Options_FactoryReset_Title {
            get {
                return ResourceManager.GetString("Options_FactoryReset_Title", resourceCulture);
            }
        }
        
        public static string Options_PathNestingViolation_Msg {
            get {
                return ResourceManager.GetString("Options_PathNestingViolation_Msg", resourceCulture);
            }
        }
        
        public static string Options_SaveSettings_PathIncorrect_Msg {
            get {
                return ResourceManager.GetString("Options_SaveSettings_PathIncorrect_Msg", resourceCulture);
            }
        }
        
        public static string Options_SaveSettings_PathIncorrect_Title {
            get {
                return ResourceManager.GetString("Options_SaveSettings_PathIncorrect_Title", resourceCulture);
            }
        }

        public static string PropertyArea_CommandUnavailableMacro_Msg {
            get {
                return ResourceManager.GetString("PropertyArea_CommandUnavailableMacro_Msg", resourceCulture);
            }
        }
        
        public static string PropertyArea_CommandUnavailableMacro_Title {
            get {
                return ResourceManager.GetString("PropertyArea_CommandUnavailableMacro_Title", resourceCulture);
            }
        }
        
        public static string PropertyArea_ConnectMe_Msg {
            get {
                return ResourceManager.GetString("PropertyArea_ConnectMe_Msg", resourceCulture);
            }
        }
        
        public static string PropertyArea_ConnectMe_Title {
            get {
                return ResourceManager.GetString("PropertyArea_ConnectMe_Title", resourceCulture);
            }
        }
        
        public static string PropertyArea_HoudiniCheck_Msg {
            get {
                return ResourceManager.GetString("PropertyArea_HoudiniCheck_Msg", resourceCulture);
            }
        }
        
        public static string PropertyArea_HoudiniCheck_Title {
            get {
                return ResourceManager.GetString("PropertyArea_HoudiniCheck_Title", resourceCulture);
            }
        }
        
        public static string PropertyArea_Synth_ExportColors_ErrorMsg {
            get {
                return ResourceManager.GetString("PropertyArea_Synth_ExportColors_ErrorMsg", resourceCulture);
            }
        }
        
        public static string PropertyArea_UnbakeCommand_Msg {
            get {
                return ResourceManager.GetString("PropertyArea_UnbakeCommand_Msg", resourceCulture);
            }
        }
        
        public static string PropertyArea_UnbakeCommand_Title {
            get {
                return ResourceManager.GetString("PropertyArea_UnbakeCommand_Title", resourceCulture);
            }
        }

        public static string Region_DeleteRegion_Msg {
            get {
                return ResourceManager.GetString("Region_DeleteRegion_Msg", resourceCulture);
            }
        }
        
        public static string Region_DeleteRegion_Title {
            get {
                return ResourceManager.GetString("Region_DeleteRegion_Title", resourceCulture);
            }
        }
        
        public static string Region_UnbakeWarning_Msg {
            get {
                return ResourceManager.GetString("Region_UnbakeWarning_Msg", resourceCulture);
            }
        }
        
        public static string Region_UnbakeWarning_Title {
            get {
                return ResourceManager.GetString("Region_UnbakeWarning_Title", resourceCulture);
            }
        }

        public static string Settings_CannotReset_Msg {
            get {
                return ResourceManager.GetString("Settings_CannotReset_Msg", resourceCulture);
            }
        }

        public static string Shell_BakeGates_BakeSuccess {
            get {
                return ResourceManager.GetString("Shell_BakeGates_BakeSuccess", resourceCulture);
            }
        }
        
        public static string Shell_BakeGates_MemWarning_Footer {
            get {
                return ResourceManager.GetString("Shell_BakeGates_MemWarning_Footer", resourceCulture);
            }
        }
        
        public static string Shell_BakeGates_MemWarning_Msg {
            get {
                return ResourceManager.GetString("Shell_BakeGates_MemWarning_Msg", resourceCulture);
            }
        }
        
        public static string Shell_BakeGates_MemWarning_Title {
            get {
                return ResourceManager.GetString("Shell_BakeGates_MemWarning_Title", resourceCulture);
            }
        }
        
        public static string Shell_ClearCache_Msg {
            get {
                return ResourceManager.GetString("Shell_ClearCache_Msg", resourceCulture);
            }
        }
        
        public static string Shell_ClearCache_ResultNegative {
            get {
                return ResourceManager.GetString("Shell_ClearCache_ResultNegative", resourceCulture);
            }
        }
        
        public static string Shell_ClearCache_ResultPositive {
            get {
                return ResourceManager.GetString("Shell_ClearCache_ResultPositive", resourceCulture);
            }
        }
        
        public static string Shell_ClearCache_Title {
            get {
                return ResourceManager.GetString("Shell_ClearCache_Title", resourceCulture);
            }
        }
        
        public static string Shell_SaveUnsavedChanges_Msg {
            get {
                return ResourceManager.GetString("Shell_SaveUnsavedChanges_Msg", resourceCulture);
            }
        }
        
        public static string Shell_SaveUnsavedChanges_Title {
            get {
                return ResourceManager.GetString("Shell_SaveUnsavedChanges_Title", resourceCulture);
            }
        }

        public static string Viewport2D_SaveRestriction_Msg {
            get {
                return ResourceManager.GetString("Viewport2D_SaveRestriction_Msg", resourceCulture);
            }
        }
        
        public static string Viewport2D_SaveRestriction_Title {
            get {
                return ResourceManager.GetString("Viewport2D_SaveRestriction_Title", resourceCulture);
            }
        }
        
        public static string Authorize_Drop_Content {
            get {
                return ResourceManager.GetString("Authorize_Drop_Content", resourceCulture);
            }
        }
        
        public static string Authorize_Drop_Title {
            get {
                return ResourceManager.GetString("Authorize_Drop_Title", resourceCulture);
            }
        }
        
        public static string Shell_Build_HighRamOperation_ContinueQ {
            get {
                return ResourceManager.GetString("Shell_Build_HighRamOperation_ContinueQ", resourceCulture);
            }
        }
        
        public static string Shell_Build_HighRamOperation_Title {
            get {
                return ResourceManager.GetString("Shell_Build_HighRamOperation_Title", resourceCulture);
            }
        }
        
        public static string Shell_ClearCache_Result {
            get {
                return ResourceManager.GetString("Shell_ClearCache_Result", resourceCulture);
            }
        }
        
        public static string Shell_ClearCache_ResultPart1 {
            get {
                return ResourceManager.GetString("Shell_ClearCache_ResultPart1", resourceCulture);
            }
        }
        
        public static string Shell_ClearCache_ResultPart2 {
            get {
                return ResourceManager.GetString("Shell_ClearCache_ResultPart2", resourceCulture);
            }
        }
        
        public static string Shell_CommandBakeGates_CreatingBakes_Desc {
            get {
                return ResourceManager.GetString("Shell_CommandBakeGates_CreatingBakes_Desc", resourceCulture);
            }
        }
        
        public static string Shell_CommandBakeGates_CreatingBakes_Title {
            get {
                return ResourceManager.GetString("Shell_CommandBakeGates_CreatingBakes_Title", resourceCulture);
            }
        }
        
        public static string Shell_CommandBakeGates_Save_Msg {
            get {
                return ResourceManager.GetString("Shell_CommandBakeGates_Save_Msg", resourceCulture);
            }
        }
        
        public static string Shell_CommandBakeGates_Save_Title {
            get {
                return ResourceManager.GetString("Shell_CommandBakeGates_Save_Title", resourceCulture);
            }
        }
        
        public static string Shell_CommandSetBakeResolution_Msg {
            get {
                return ResourceManager.GetString("Shell_CommandSetBakeResolution_Msg", resourceCulture);
            }
        }
        
        public static string Shell_CommandSetBakeResolution_Title {
            get {
                return ResourceManager.GetString("Shell_CommandSetBakeResolution_Title", resourceCulture);
            }
        }
    }
}
