// Stand-in for Mono.Android (not Android itself): what an activity's start uses (Android.App attributes, the
// Android.Content.PM enums of the manifest, Android.Views.Window).
using System;

namespace Android.App
{
    /// <summary>Registers an activity in the manifest that the build generates.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
        public Android.Content.PM.ScreenOrientation ScreenOrientation { get; set; }
        public Android.Content.PM.LaunchMode LaunchMode { get; set; }
    }
}

namespace Android.Content.PM
{
    /// <summary>Configuration changes an activity handles itself.</summary>
    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenSize = 0x400,
    }

    /// <summary>Screen orientations.</summary>
    public enum ScreenOrientation
    {
        Portrait = 1,
    }

    /// <summary>Activity launch modes.</summary>
    public enum LaunchMode
    {
        SingleTask = 2,
    }
}

namespace Android.Views
{
    /// <summary>A view's system UI visibility.</summary>
    [Flags]
    public enum StatusBarVisibility
    {
        Visible = 0,
    }

    /// <summary>System UI visibility flags.</summary>
    [Flags]
    public enum SystemUiFlags
    {
        LayoutStable = 0x100,
        LayoutFullscreen = 0x400,
    }

    /// <summary>An activity's window.</summary>
    public class Window : Java.Lang.Object
    {
        internal Window(Android.Content.Context context)
        {
            // Device side (not part of Android): the theme draws the content behind a translucent status bar.
            DecorView = new View(context) { SystemUiVisibility = (StatusBarVisibility)(SystemUiFlags.LayoutStable | SystemUiFlags.LayoutFullscreen) };
        }

        /// <summary>The window's top-level view.</summary>
        public View DecorView { get; }

        // Device side (not part of Android): the height of the status bar over the window, in pixels.
        public int StatusBarHeight { get; set; } = 63;
    }
}
