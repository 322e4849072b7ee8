// Stand-in for MAUI's Android Platform class: the activity the app runs in. Compiled into the app assembly,
// where it takes the place of MAUI's empty class of the same name on plain net10.0.
namespace Microsoft.Maui.ApplicationModel
{
    public static class Platform
    {
        public static Android.App.Activity CurrentActivity { get; } = new();
    }
}
