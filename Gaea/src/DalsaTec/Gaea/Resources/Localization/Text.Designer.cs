namespace DalsaTec.Gaea.Resources.Localization {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "18.0.0.0")]
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class Text {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Text() {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("DalsaTec.Gaea.Resources.Localization.Text", typeof(Text).Assembly);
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
        
        public static string Generic_Save => ResourceManager.GetString("Generic_Save", resourceCulture);

        public static string Oven_MaskMap => ResourceManager.GetString("Oven_MaskMap", resourceCulture);

        public static string Oven_MaskMap_Grey => ResourceManager.GetString("Oven_MaskMap_Grey", resourceCulture);

        public static string Oven_MaskMap_Hot => ResourceManager.GetString("Oven_MaskMap_Hot", resourceCulture);

        public static string Oven_MaskMap_Red => ResourceManager.GetString("Oven_MaskMap_Red", resourceCulture);

        public static string Oven_MaskMap_Blue => ResourceManager.GetString("Oven_MaskMap_Blue", resourceCulture);

        public static string Oven_MaskMap_Specific => ResourceManager.GetString("Oven_MaskMap_Specific", resourceCulture);
    }
}
