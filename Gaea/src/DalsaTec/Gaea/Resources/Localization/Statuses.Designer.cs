namespace DalsaTec.Gaea.Resources.Localization {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "18.0.0.0")]
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class Statuses {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Statuses() {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("DalsaTec.Gaea.Resources.Localization.Statuses", typeof(Statuses).Assembly);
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
        
        public static string License_Floating_Released_Msg {
            get {
                return ResourceManager.GetString("License_Floating_Released_Msg", resourceCulture);
            }
        }
        
        public static string License_Floating_Released_Title {
            get {
                return ResourceManager.GetString("License_Floating_Released_Title", resourceCulture);
            }
        }
        
        public static string License_Release_btnDeauthorize {
            get {
                return ResourceManager.GetString("License_Release_btnDeauthorize", resourceCulture);
            }
        }
        
        public static string License_Release_btnRelease {
            get {
                return ResourceManager.GetString("License_Release_btnRelease", resourceCulture);
            }
        }
        
        public static string License_Release_Caption {
            get {
                return ResourceManager.GetString("License_Release_Caption", resourceCulture);
            }
        }
        
        public static string License_Release_Failure {
            get {
                return ResourceManager.GetString("License_Release_Failure", resourceCulture);
            }
        }
        
        public static string License_Release_Msg {
            get {
                return ResourceManager.GetString("License_Release_Msg", resourceCulture);
            }
        }
        
        public static string License_Release_Title {
            get {
                return ResourceManager.GetString("License_Release_Title", resourceCulture);
            }
        }
        
        public static string License_Released_Success {
            get {
                return ResourceManager.GetString("License_Released_Success", resourceCulture);
            }
        }
        
        public static string License_ShowKey_Footer {
            get {
                return ResourceManager.GetString("License_ShowKey_Footer", resourceCulture);
            }
        }
        
        public static string License_ShowKey_Msg {
            get {
                return ResourceManager.GetString("License_ShowKey_Msg", resourceCulture);
            }
        }
        
        public static string License_Thumbprint_Copied {
            get {
                return ResourceManager.GetString("License_Thumbprint_Copied", resourceCulture);
            }
        }
        
        public static string Progress_ExportingXofY {
            get {
                return ResourceManager.GetString("Progress_ExportingXofY", resourceCulture);
            }
        }
        
        public static string Progress_LoadingBakedCache {
            get {
                return ResourceManager.GetString("Progress_LoadingBakedCache", resourceCulture);
            }
        }
        
        public static string Progress_OpeningFile {
            get {
                return ResourceManager.GetString("Progress_OpeningFile", resourceCulture);
            }
        }
        
        public static string Status_BatchBuild_Completed {
            get {
                return ResourceManager.GetString("Status_BatchBuild_Completed", resourceCulture);
            }
        }
        
        public static string Status_BatchBuild_Saved {
            get {
                return ResourceManager.GetString("Status_BatchBuild_Saved", resourceCulture);
            }
        }
        
        public static string Status_BatchBuild_Started {
            get {
                return ResourceManager.GetString("Status_BatchBuild_Started", resourceCulture);
            }
        }
        
        public static string Status_BuildExported {
            get {
                return ResourceManager.GetString("Status_BuildExported", resourceCulture);
            }
        }
        
        public static string Status_DidNotRefresh_ExistingBuild {
            get {
                return ResourceManager.GetString("Status_DidNotRefresh_ExistingBuild", resourceCulture);
            }
        }
        
        public static string Status_NodeMarked {
            get {
                return ResourceManager.GetString("Status_NodeMarked", resourceCulture);
            }
        }
        
        public static string Status_NodeRefreshed {
            get {
                return ResourceManager.GetString("Status_NodeRefreshed", resourceCulture);
            }
        }
        
        public static string Status_NodeUnmarked {
            get {
                return ResourceManager.GetString("Status_NodeUnmarked", resourceCulture);
            }
        }
        
        public static string Undo_NodeMarkedForExport {
            get {
                return ResourceManager.GetString("Undo_NodeMarkedForExport", resourceCulture);
            }
        }
        
        public static string Undo_NodeMutated {
            get {
                return ResourceManager.GetString("Undo_NodeMutated", resourceCulture);
            }
        }
        
        public static string Undo_NodePreviewLocked {
            get {
                return ResourceManager.GetString("Undo_NodePreviewLocked", resourceCulture);
            }
        }
        
        public static string Undo_NodePreviewUnlocked {
            get {
                return ResourceManager.GetString("Undo_NodePreviewUnlocked", resourceCulture);
            }
        }
        
        public static string Undo_NodesMutated {
            get {
                return ResourceManager.GetString("Undo_NodesMutated", resourceCulture);
            }
        }
        
        public static string License_Expired {
            get {
                return ResourceManager.GetString("License_Expired", resourceCulture);
            }
        }
        
        public static string License_Valid_Forever {
            get {
                return ResourceManager.GetString("License_Valid_Forever", resourceCulture);
            }
        }
        
        public static string Undo_ANodeWasReset {
            get {
                return ResourceManager.GetString("Undo_ANodeWasReset", resourceCulture);
            }
        }
        
        public static string Undo_NodeDuplicated {
            get {
                return ResourceManager.GetString("Undo_NodeDuplicated", resourceCulture);
            }
        }
        
        public static string Undo_NodesWereReset {
            get {
                return ResourceManager.GetString("Undo_NodesWereReset", resourceCulture);
            }
        }
    }
}
