namespace ZenvoZa.Properties {
    using System.Drawing;
    using System.IO;
    
    
    /// <summary>
    /// The tray icons, embedded in the assembly as plain .ico files (Properties/*.ico, blank
    /// placeholders) and read on each access, so every caller gets its own Icon.
    /// </summary>
    internal class Resources {
        
        internal static Icon ZalvoLixTrayApp {
            get {
                return GetIcon("ZalvoLixTrayApp");
            }
        }
        
        internal static Icon ZalvoLixTrayAppWarning {
            get {
                return GetIcon("ZalvoLixTrayAppWarning");
            }
        }
        
        internal static Icon ZalvoLixTrayAppError {
            get {
                return GetIcon("ZalvoLixTrayAppError");
            }
        }
        
        private static Icon GetIcon(string name) {
            using (Stream s = typeof(Resources).Assembly.GetManifestResourceStream("ZenvoZa.Properties." + name + ".ico")) {
                return new Icon(s);
            }
        }
    }
}
