/*
 * Public class deriving from the Android resource designer class, with an empty constructor.
 */
namespace ZenmeRel;

public class Resource : _Microsoft.Android.Resource.Designer.Resource
{
    public Resource()
    {
    }
}
