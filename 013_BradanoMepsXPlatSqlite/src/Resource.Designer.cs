#pragma warning disable 1591

namespace Bradano.Meps.XPlat.Sqlite {
    
    
    /// <summary>
    /// Class containing all the designer generated values for your resources.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "12.1.99.81")]
    public class Resource {
        static Resource() {
            global::Android.Runtime.ResourceIdManager.UpdateIdValues();
        }
        
        public class Attribute {
            
            static Attribute() {
                global::Android.Runtime.ResourceIdManager.UpdateIdValues();
            }
            
            private Attribute() {
            }
        }
    }
}
#pragma warning restore 1591
