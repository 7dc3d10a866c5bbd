namespace ASCIIp.Properties {
    /// <summary>
    ///   Trida prostredku se silnym typem pro vyhledavani lokalizovanych retezcu atp.
    /// </summary>
    // Tato trida byla automaticky vygenerovana nastrojem StronglyTypedResourceBuilder
    // pomoci nastroje jako je ResGen nebo Visual Studio.
    // Chcete-li pridat nebo odebrat clena, upravte soubor .ResX a znovu spustte nastroj ResGen
    // s parametrem /str nebo znovu sestavte sadu Visual Studio.
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   Vrati debugerem pouzitou tridu ResourceManager uchovavajici tuto tridu.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("ASCIIp.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Prepise vlastnost CurrentUICulture aktualniho vlakna pro vsechny
        ///   vyhledavani prostredku leteho silneho typu pomoci teto tridy.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
    }
}
