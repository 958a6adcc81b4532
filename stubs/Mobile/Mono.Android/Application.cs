// Stands in for Xamarin.Android's Android.App.Application.Context and Android.Content.Context (a device
// platform, not here): the one application context of the running program.
namespace Android.Content
{
    public class Context
    {
    }
}

namespace Android.App
{
    public class Application
    {
        public static Android.Content.Context Context { get; } = new Android.Content.Context();
    }
}
