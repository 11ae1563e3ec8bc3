namespace Miverex.Common.Contracts.Resources {
    /// <summary>
    ///   A strongly-typed resource class for the display names of enum members.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class EnumLocalization {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal EnumLocalization() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Miverex.Common.Contracts.Resources.EnumLocalization", typeof(EnumLocalization).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Completed with no error..
        /// </summary>
        public static string WMI_ReturnCode_Completed {
            get {
                return ResourceManager.GetString("WMI_ReturnCode_Completed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Method parameters checked, job started..
        /// </summary>
        public static string WMI_ReturnCode_Started {
            get {
                return ResourceManager.GetString("WMI_ReturnCode_Started", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Failed..
        /// </summary>
        public static string WMI_ReturnCode_Failed {
            get {
                return ResourceManager.GetString("WMI_ReturnCode_Failed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Access denied..
        /// </summary>
        public static string WMI_ReturnCode_AccessDenied {
            get {
                return ResourceManager.GetString("WMI_ReturnCode_AccessDenied", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Not supported..
        /// </summary>
        public static string WMI_ReturnCode_NotSupported {
            get {
                return ResourceManager.GetString("WMI_ReturnCode_NotSupported", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Status is unknown..
        /// </summary>
        public static string WMI_ReturnCode_StatusIsUnknown {
            get {
                return ResourceManager.GetString("WMI_ReturnCode_StatusIsUnknown", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Timeout..
        /// </summary>
        public static string WMI_ReturnCode_Timeout {
            get {
                return ResourceManager.GetString("WMI_ReturnCode_Timeout", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Invalid parameter..
        /// </summary>
        public static string WMI_ReturnCode_InvalidParameter {
            get {
                return ResourceManager.GetString("WMI_ReturnCode_InvalidParameter", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to System is in use..
        /// </summary>
        public static string WMI_ReturnCode_SystemInUse {
            get {
                return ResourceManager.GetString("WMI_ReturnCode_SystemInUse", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Invalid state for this operation..
        /// </summary>
        public static string WMI_ReturnCode_InvalidState {
            get {
                return ResourceManager.GetString("WMI_ReturnCode_InvalidState", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Incorrect data type..
        /// </summary>
        public static string WMI_ReturnCode_IncorrectDataType {
            get {
                return ResourceManager.GetString("WMI_ReturnCode_IncorrectDataType", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to System is not available..
        /// </summary>
        public static string WMI_ReturnCode_SystemNotAvailable {
            get {
                return ResourceManager.GetString("WMI_ReturnCode_SystemNotAvailable", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Out of memory..
        /// </summary>
        public static string WMI_ReturnCode_OutofMemory {
            get {
                return ResourceManager.GetString("WMI_ReturnCode_OutofMemory", resourceCulture);
            }
        }
    }
}
