using Xamarin.Forms;

namespace Shop
{
    /// <summary>
    /// The app's stored preferences, kept in the application's properties (saved by the platform).
    /// </summary>
    public class AppPreferences
    {
        const string PreferenceAccessKey = "PREFERENCE_ACCESS_KEY";
        readonly Android.Content.Context context;

        public AppPreferences(Android.Content.Context context)
        {
            this.context = context;
        }

        public void saveAccessKey(string key)
        {
            Application.Current.Properties[PreferenceAccessKey] = key;
            Application.Current.SavePropertiesAsync();
        }
    }
}
