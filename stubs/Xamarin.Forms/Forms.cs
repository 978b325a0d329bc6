// Plain stand-in for Xamarin.Forms (not Xamarin.Forms itself): the application, its page, the start-up and the
// Android platform configuration of the soft input, as the app calls them.
using System;

namespace Xamarin.Forms
{
    /// <summary>A page.</summary>
    public class Page
    {
    }

    /// <summary>A page with one view.</summary>
    public class ContentPage : Page
    {
    }

    /// <summary>The Forms application.</summary>
    public class Application
    {
        internal PlatformConfiguration.AndroidSpecific.WindowSoftInputModeAdjust WindowSoftInputModeAdjust;

        /// <summary>The application that the activity loaded.</summary>
        public static Application Current { get; internal set; }

        /// <summary>The page the application shows.</summary>
        public Page MainPage { get; set; }

        /// <summary>The platform-specific configuration of this application.</summary>
        public IPlatformElementConfiguration<T, Application> On<T>()
            where T : IConfigPlatform
        {
            return new PlatformElementConfiguration<T, Application>(this);
        }
    }

    /// <summary>Starts Forms for an activity.</summary>
    public static class Forms
    {
        /// <summary>Whether Forms was started.</summary>
        internal static bool IsInitialized { get; private set; }

        /// <summary>Starts Forms.</summary>
        public static void Init(global::Android.Content.Context activity, global::Android.OS.Bundle bundle)
        {
            IsInitialized = true;
        }
    }

    /// <summary>A platform.</summary>
    public interface IConfigPlatform
    {
    }

    /// <summary>An element's configuration on one platform.</summary>
    public interface IPlatformElementConfiguration<out TPlatform, out TElement>
        where TPlatform : IConfigPlatform
    {
        /// <summary>The configured element.</summary>
        TElement Element { get; }
    }

    internal class PlatformElementConfiguration<TPlatform, TElement> : IPlatformElementConfiguration<TPlatform, TElement>
        where TPlatform : IConfigPlatform
    {
        public PlatformElementConfiguration(TElement element)
        {
            Element = element;
        }

        public TElement Element { get; }
    }
}

namespace Xamarin.Forms.PlatformConfiguration
{
    /// <summary>The Android platform.</summary>
    public sealed class Android : IConfigPlatform
    {
    }
}

namespace Xamarin.Forms.PlatformConfiguration.AndroidSpecific
{
    /// <summary>How the window adjusts to the soft input.</summary>
    public enum WindowSoftInputModeAdjust
    {
        Resize = 1,
    }

    /// <summary>The Android configuration of an application.</summary>
    public static class Application
    {
        /// <summary>Sets how the window adjusts to the soft input.</summary>
        public static IPlatformElementConfiguration<PlatformConfiguration.Android, Xamarin.Forms.Application> UseWindowSoftInputModeAdjust(this IPlatformElementConfiguration<PlatformConfiguration.Android, Xamarin.Forms.Application> config, WindowSoftInputModeAdjust value)
        {
            config.Element.WindowSoftInputModeAdjust = value;
            return config;
        }

        /// <summary>Gets how the window adjusts to the soft input.</summary>
        public static WindowSoftInputModeAdjust GetWindowSoftInputModeAdjust(this IPlatformElementConfiguration<PlatformConfiguration.Android, Xamarin.Forms.Application> config)
        {
            return config.Element.WindowSoftInputModeAdjust;
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    /// <summary>An activity that shows a Forms application.</summary>
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        private int _statusBarHeight;

        /// <summary>Creates the activity; it takes the status bar height from its window.</summary>
        protected override void OnCreate(global::Android.OS.Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            _statusBarHeight = Window.StatusBarHeight;
        }

        /// <summary>Shows the application; Forms must have been started.</summary>
        protected void LoadApplication(Xamarin.Forms.Application application)
        {
            if (!Forms.IsInitialized)
            {
                throw new InvalidOperationException("You MUST call Xamarin.Forms.Forms.Init() prior to LoadApplication().");
            }
            Xamarin.Forms.Application.Current = application;
        }
    }
}
