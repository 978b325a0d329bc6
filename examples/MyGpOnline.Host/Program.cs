/*
 * Creates MainActivity the way the system would, then prints the Forms application and main page
 * it installed, the soft input adjust mode, the decor view's system UI flags and the activity's
 * private status bar height.
 */
using System;
using System.Reflection;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;

namespace MyGpOnline.Host
{
    /// <summary>
    /// Starts MainActivity as Android would and prints what it set.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var activity = new MyGpOnline.Android.MainActivity();
            // A null bundle means a fresh start with no saved state.
            activity.PerformCreate(null);

            var application = Xamarin.Forms.Application.Current;
            // The field is looked up on FormsAppCompatActivity, because GetField with NonPublic
            // does not return private fields declared on base classes; if the field is absent,
            // GetValue on null throws.
            var statusBarHeight = typeof(Xamarin.Forms.Platform.Android.FormsAppCompatActivity).GetField("_statusBarHeight", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(activity);
            Console.WriteLine("Application: " + application.GetType().FullName + " showing " + application.MainPage.GetType().Name);
            Console.WriteLine("Soft input: " + application.On<Xamarin.Forms.PlatformConfiguration.Android>().GetWindowSoftInputModeAdjust());
            Console.WriteLine("Decor view system UI flags: " + (int)activity.Window.DecorView.SystemUiVisibility);
            Console.WriteLine("Status bar height: " + statusBarHeight);
        }
    }
}
