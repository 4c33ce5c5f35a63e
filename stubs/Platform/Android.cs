// Stand-in for the Android platform types that shared code names without #if ANDROID: Android.Content.Context
// and the resource-designer base that the generated src/Resource.Designer.cs derives from. No Android here.
namespace Android.Content
{
    public class Context
    {
    }
}

namespace _Microsoft.Android.Resource.Designer
{
    public class Resource
    {
    }
}
