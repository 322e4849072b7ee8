#pragma warning disable 1591

namespace MauiApp6
{
	// Aapt generated file from resources.arsc

	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Android.Resource.Processor", "8.0.0")]
	public partial class Resource : global::_Microsoft.Android.Resource.Designer.ResourceConstant
	{
		public Resource ()
		{
		}
	}
}
#pragma warning restore 1591
