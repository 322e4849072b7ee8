// Stand-in for the base class that the Android build generates for Resource.Designer.cs.
namespace _Microsoft.Android.Resource.Designer
{
    public abstract class ResourceConstant
    {
    }
}
