/*
 * Holds generated Android resource ids. Each static constructor asks the runtime to update the id
 * values before its class is first used.
 */
#pragma warning disable 1591

namespace Bradano.Meps.XPlat.Http
{
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "12.1.99.81")]
	public class Resource
	{
		static Resource()
		{
			global::Android.Runtime.ResourceIdManager.UpdateIdValues();
		}

		public Resource()
		{
		}

		public class Attribute
		{
			
			static Attribute()
			{
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}

			private Attribute()
			{
			}
		}
	}
}
#pragma warning restore 1591
