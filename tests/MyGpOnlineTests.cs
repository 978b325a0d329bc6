/*
 * Checks that creating the Android main activity starts the Forms app: afterwards the current
 * Application is the app with a main page, the window resizes for the soft keyboard, and the decor
 * view's system UI flags are cleared.
 */
using System.Reflection;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using Xunit;

namespace IceLink.Tests
{
    public class MyGpOnlineTests
    {
        [Fact]
        public void MainActivityStartsTheApp()
        {
            var activity = new MyGpOnline.Android.MainActivity();
            // The flags must be nonzero before creation, so the check after PerformCreate proves
            // that creation cleared them.
            Assert.NotEqual(0, (int)activity.Window.DecorView.SystemUiVisibility);
            activity.PerformCreate(null);

            var application = Assert.IsType<SmartDocCare.App>(Xamarin.Forms.Application.Current);
            Assert.NotNull(application.MainPage);
            Assert.Equal(WindowSoftInputModeAdjust.Resize, application.On<Xamarin.Forms.PlatformConfiguration.Android>().GetWindowSoftInputModeAdjust());
            Assert.Equal(0, (int)activity.Window.DecorView.SystemUiVisibility);
            // The base activity keeps this value in a non-public instance field, so it is read by
            // reflection and must be 0.
            var field = typeof(Xamarin.Forms.Platform.Android.FormsAppCompatActivity).GetField("_statusBarHeight", BindingFlags.Instance | BindingFlags.NonPublic);
            Assert.Equal(0, field.GetValue(activity));
        }
    }
}
