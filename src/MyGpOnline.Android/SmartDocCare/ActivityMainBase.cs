using Xamarin.Forms.Platform.Android;

namespace SmartDocCare.Common.Android
{
    /// <summary>
    /// The base of the app's main activity: starts Forms when the activity is created, before the activity loads its application.
    /// </summary>
    public class ActivityMainBase : FormsAppCompatActivity
    {
        protected override void OnCreate(global::Android.OS.Bundle bundle)
        {
            base.OnCreate(bundle);
            // Runs after the activity's own OnCreate, so a subclass must call base.OnCreate before
            // LoadApplication.
            Xamarin.Forms.Forms.Init(this, bundle);
        }
    }
}
