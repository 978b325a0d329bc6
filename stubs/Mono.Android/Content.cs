// Stand-in for Mono.Android (not Android itself): Android.Content and Android.Content.PM.
using System;
using System.Collections.Generic;

namespace Android.Content.PM
{
    /// <summary>The result of a permission check.</summary>
    public enum Permission
    {
        Denied = -1,
        Granted = 0,
    }
}

namespace Android.Content
{
    /// <summary>
    /// The application's context. In the stand-in a context is its own application: it keeps the granted permissions,
    /// the registered receivers and its system services (a window manager with the default display, an audio manager).
    /// </summary>
    public class Context : Java.Lang.Object
    {
        /// <summary>The window service name.</summary>
        public const string WindowService = "window";

        /// <summary>The audio service name.</summary>
        public const string AudioService = "audio";

        private readonly HashSet<string> permissions = new HashSet<string>();
        private readonly List<(BroadcastReceiver Receiver, IntentFilter Filter)> receivers = new List<(BroadcastReceiver, IntentFilter)>();
        private readonly Dictionary<string, Java.Lang.Object> services = new Dictionary<string, Java.Lang.Object>();

        /// <summary>The application context.</summary>
        public Context ApplicationContext => this;

        // Device side (not part of Android): the host grants a permission to the application.
        /// <summary>Grants a permission.</summary>
        public void GrantPermission(string permission)
        {
            lock (permissions)
            {
                permissions.Add(permission);
            }
        }

        /// <summary>Whether a permission was granted.</summary>
        public Android.Content.PM.Permission CheckCallingOrSelfPermission(string permission)
        {
            lock (permissions)
            {
                return permissions.Contains(permission) ? Android.Content.PM.Permission.Granted : Android.Content.PM.Permission.Denied;
            }
        }

        /// <summary>A system service by name, or null.</summary>
        public Java.Lang.Object GetSystemService(string name)
        {
            lock (services)
            {
                if (!services.TryGetValue(name, out var service))
                {
                    service = name == WindowService ? new Android.Views.WindowManager() : name == AudioService ? new Android.Media.AudioManager() : null;
                    services[name] = service;
                }
                return service;
            }
        }

        /// <summary>Registers a receiver for the intents the filter matches.</summary>
        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            lock (receivers)
            {
                receivers.Add((receiver, filter));
            }
            return null;
        }

        /// <summary>Unregisters a receiver.</summary>
        public void UnregisterReceiver(BroadcastReceiver receiver)
        {
            lock (receivers)
            {
                if (receivers.RemoveAll(r => r.Receiver == receiver) == 0)
                {
                    throw new ArgumentException("Receiver not registered: " + receiver);
                }
            }
        }

        // Device side (not part of Android's rules for system intents): the system sends a broadcast.
        /// <summary>Delivers the intent to the matching receivers, on the main thread, after what is already posted.</summary>
        public void SendBroadcast(Intent intent)
        {
            List<BroadcastReceiver> targets;
            lock (receivers)
            {
                targets = receivers.FindAll(r => r.Filter.HasAction(intent.Action)).ConvertAll(r => r.Receiver);
            }
            var handler = new Android.OS.Handler(Android.OS.Looper.MainLooper);
            foreach (var receiver in targets)
            {
                handler.Post(() => receiver.OnReceive(this, intent));
            }
        }
    }

    /// <summary>Receives broadcast intents.</summary>
    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        /// <summary>Called on the main thread with a matching intent.</summary>
        public abstract void OnReceive(Context context, Intent intent);
    }

    /// <summary>An intent with an action and int extras.</summary>
    public class Intent : Java.Lang.Object
    {
        /// <summary>A wired headset was plugged in or out (extra "state": 1 in, 0 out).</summary>
        public const string ActionHeadsetPlug = "android.intent.action.HEADSET_PLUG";

        private readonly Dictionary<string, int> extras = new Dictionary<string, int>();

        /// <summary>Creates an intent for an action.</summary>
        public Intent(string action)
        {
            Action = action;
        }

        /// <summary>The action.</summary>
        public string Action { get; set; }

        /// <summary>Adds an int extra.</summary>
        public Intent PutExtra(string name, int value)
        {
            extras[name] = value;
            return this;
        }

        /// <summary>An int extra, or the default.</summary>
        public int GetIntExtra(string name, int defaultValue)
        {
            return extras.TryGetValue(name, out var value) ? value : defaultValue;
        }
    }

    /// <summary>The actions a receiver wants.</summary>
    public class IntentFilter : Java.Lang.Object
    {
        private readonly List<string> actions = new List<string>();

        /// <summary>Creates an empty filter.</summary>
        public IntentFilter()
        {
        }

        /// <summary>Creates a filter for one action.</summary>
        public IntentFilter(string action)
        {
            AddAction(action);
        }

        /// <summary>Adds an action.</summary>
        public void AddAction(string action)
        {
            actions.Add(action);
        }

        /// <summary>Whether the filter has the action.</summary>
        public bool HasAction(string action)
        {
            return actions.Contains(action);
        }
    }
}
