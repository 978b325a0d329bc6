/*
 * Hosts the shared Xamarin.Forms app in a portrait-only Android activity. The window resizes when
 * the soft keyboard opens. On Lollipop and later, the status-bar offset is removed through
 * reflection.
 */
using System.Reflection;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;

namespace MyGpOnline.Android
{
    [Activity(Label = "My GP Online", Icon = "@drawable/icon", Theme = "@style/MyGpOnlineTheme", MainLauncher = false,
        ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize, ScreenOrientation = ScreenOrientation.Portrait, LaunchMode = LaunchMode.SingleTask)]
    public class MainActivity : SmartDocCare.Common.Android.ActivityMainBase
    {
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
           
            LoadApplication(new SmartDocCare.App());
            // This must run after LoadApplication, because Application.Current is the new App only
            // from that point.
            Xamarin.Forms.Application.Current.On<Xamarin.Forms.PlatformConfiguration.Android>().UseWindowSoftInputModeAdjust(Xamarin.Forms.PlatformConfiguration.AndroidSpecific.WindowSoftInputModeAdjust.Resize);

            if (Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
            {
                Window.DecorView.SystemUiVisibility = 0;

                // The field is private, so reflection is needed. If the name isn't found, GetField
                // returns null and the ?. on the next line skips the write.
                var field = typeof(FormsAppCompatActivity).GetField("_statusBarHeight", BindingFlags.Instance | BindingFlags.NonPublic);
                field?.SetValue(this, 0);
            }

        }
    }
}
