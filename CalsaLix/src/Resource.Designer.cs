#pragma warning disable 1591

namespace CalsaLix {
	[System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Tools.BootstrapTasks", "8.3.3.0")]
	public class Resource : global::_Microsoft.Android.Resource.Designer.Resource {

		public Resource ()
		{
		}
	}

}
#pragma warning restore 1591
