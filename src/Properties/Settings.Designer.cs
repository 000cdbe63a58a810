namespace LormeDor.Payment.SailPlay.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "15.3.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1111")]
        public int Pin {
            get {
                return ((int)(this["Pin"]));
            }
            set {
                this["Pin"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int SailPlay_Pin {
            get {
                return ((int)(this["SailPlay_Pin"]));
            }
            set {
                this["SailPlay_Pin"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int SailPlay_DepartmentKey {
            get {
                return ((int)(this["SailPlay_DepartmentKey"]));
            }
            set {
                this["SailPlay_DepartmentKey"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int SailPlay_DepartmentId {
            get {
                return ((int)(this["SailPlay_DepartmentId"]));
            }
            set {
                this["SailPlay_DepartmentId"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://www.shop.example/")]
        public string PJSite {
            get {
                return ((string)(this["PJSite"]));
            }
            set {
                this["PJSite"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<user>")]
        public string PJUser {
            get {
                return ((string)(this["PJUser"]));
            }
            set {
                this["PJUser"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<password>")]
        public string PJPassword {
            get {
                return ((string)(this["PJPassword"]));
            }
            set {
                this["PJPassword"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0.5")]
        public decimal MaxDiscount {
            get {
                return ((decimal)(this["MaxDiscount"]));
            }
            set {
                this["MaxDiscount"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("SailPlay")]
        public string PaymentName {
            get {
                return ((string)(this["PaymentName"]));
            }
            set {
                this["PaymentName"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Тестовый стенд")]
        public string Sentry_AdditionalInformation {
            get {
                return ((string)(this["Sentry_AdditionalInformation"]));
            }
            set {
                this["Sentry_AdditionalInformation"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool SMS_Option {
            get {
                return ((bool)(this["SMS_Option"]));
            }
            set {
                this["SMS_Option"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool Gifts_Option {
            get {
                return ((bool)(this["Gifts_Option"]));
            }
            set {
                this["Gifts_Option"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://sailplay.ru/api/v2/")]
        public string SailPlay_Address {
            get {
                return ((string)(this["SailPlay_Address"]));
            }
            set {
                this["SailPlay_Address"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://clients3.google.com/generate_204")]
        public string OnlineCheck_Address {
            get {
                return ((string)(this["OnlineCheck_Address"]));
            }
            set {
                this["OnlineCheck_Address"] = value;
            }
        }
    }
}
