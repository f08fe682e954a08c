#pragma warning disable 1591

namespace FendaZa.Droid {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "1.0.0.0")]
    public partial class Resource {

        public partial class Drawable {
            
            // aapt resource value: 0x7f020000
            public const int Lucent = 2130837504;
            
            // aapt resource value: 0x7f020001
            public const int milelin_icon = 2130837505;
            
            static Drawable() {
                global::Android.Runtime.ResourceIdManager.UpdateIdValues();
            }
            
            private Drawable() {
            }
        }
        
        public partial class Layout {
            
            // aapt resource value: 0x7f030000
            public const int Tabbar = 2130903040;
            
            // aapt resource value: 0x7f030001
            public const int Toolbar = 2130903041;
            
            static Layout() {
                global::Android.Runtime.ResourceIdManager.UpdateIdValues();
            }
            
            private Layout() {
            }
        }
        
        public partial class Style {
            
            // aapt resource value: 0x7f0b0000
            public const int MainTheme = 2131427328;
            
            // aapt resource value: 0x7f0b0001
            public const int SplashScreen = 2131427329;
            
            static Style() {
                global::Android.Runtime.ResourceIdManager.UpdateIdValues();
            }
            
            private Style() {
            }
        }
        
        public partial class Xml {
            // aapt resource value: 0x7f070000
            public const int chart_palettes_dark_selected = 2131165184;
            
            // aapt resource value: 0x7f070001
            public const int chart_palettes_default_dark = 2131165185;
            
            // aapt resource value: 0x7f070002
            public const int chart_palettes_default_light = 2131165186;
            
            // aapt resource value: 0x7f070003
            public const int chart_palettes_light_selected = 2131165187;
            
            static Xml() {
                global::Android.Runtime.ResourceIdManager.UpdateIdValues();
            }
            
            private Xml() {
            }
        }
    }
}
#pragma warning restore 1591
