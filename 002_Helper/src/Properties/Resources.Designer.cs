namespace TalneLin.Properties {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "18.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("TalneLin.Properties.Resources", typeof(Resources).Assembly);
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

        public static string BottomMessage {
            get {
                return ResourceManager.GetString("BottomMessage", resourceCulture);
            }
        }

        public static string Delete {
            get {
                return ResourceManager.GetString("Delete", resourceCulture);
            }
        }

        public static string Device {
            get {
                return ResourceManager.GetString("Device", resourceCulture);
            }
        }

        public static string DonotRemind {
            get {
                return ResourceManager.GetString("DonotRemind", resourceCulture);
            }
        }

        public static string Exit {
            get {
                return ResourceManager.GetString("Exit", resourceCulture);
            }
        }

        public static string FilesTitle {
            get {
                return ResourceManager.GetString("FilesTitle", resourceCulture);
            }
        }

        public static string ImagesTitle {
            get {
                return ResourceManager.GetString("ImagesTitle", resourceCulture);
            }
        }

        public static string LoadingTitle {
            get {
                return ResourceManager.GetString("LoadingTitle", resourceCulture);
            }
        }

        public static string MainTitle {
            get {
                return ResourceManager.GetString("MainTitle", resourceCulture);
            }
        }

        public static string NoDataMessage {
            get {
                return ResourceManager.GetString("NoDataMessage", resourceCulture);
            }
        }

        public static string NoDataTitle {
            get {
                return ResourceManager.GetString("NoDataTitle", resourceCulture);
            }
        }

        public static string OpenClient {
            get {
                return ResourceManager.GetString("OpenClient", resourceCulture);
            }
        }

        public static string OpenSettings {
            get {
                return ResourceManager.GetString("OpenSettings", resourceCulture);
            }
        }

        public static string Pad {
            get {
                return ResourceManager.GetString("Pad", resourceCulture);
            }
        }

        public static string PC {
            get {
                return ResourceManager.GetString("PC", resourceCulture);
            }
        }

        public static string Phone {
            get {
                return ResourceManager.GetString("Phone", resourceCulture);
            }
        }

        public static string SourceTitle {
            get {
                return ResourceManager.GetString("SourceTitle", resourceCulture);
            }
        }

        public static string TipNoData {
            get {
                return ResourceManager.GetString("TipNoData", resourceCulture);
            }
        }

        public static string TipText {
            get {
                return ResourceManager.GetString("TipText", resourceCulture);
            }
        }

        public static string TV {
            get {
                return ResourceManager.GetString("TV", resourceCulture);
            }
        }

        public static string VideoTitle {
            get {
                return ResourceManager.GetString("VideoTitle", resourceCulture);
            }
        }
    }
}
