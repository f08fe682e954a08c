// Stand-in for Mono.Android's activity types: what MainActivity and the plug-ins call, run by the host stand-in (Host.cs).
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Content.PM;
using Android.OS;

namespace Android.OS
{
    public class Bundle { }
}

namespace Android.Content.PM
{
    public enum Permission { Denied = -1, Granted = 0 }
    public enum ConfigChanges { Orientation = 0x80, ScreenSize = 0x400 }
    public enum ScreenOrientation { Portrait = 1 }
    public enum LaunchMode { Multiple = 0, SingleTop = 1 }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class GeneratedEnumAttribute : Attribute { }
}

namespace Android.Content
{
    public class Context { }

    public class Intent
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";
        public Android.Net.Uri Data { get; set; }
    }
}

namespace Android.Net
{
    public class Uri
    {
        readonly string _text;
        public Uri(string text) { _text = text; }
        public override string ToString() { return _text; }
    }
}

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public string Icon { get; set; }
        public bool NoHistory { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
        public LaunchMode LaunchMode { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }
        public string[] Actions { get; }
        public string[] Categories { get; set; }
        public string[] DataSchemes { get; set; }
        public string DataPath { get; set; }
    }

    public class Activity : Context
    {
        readonly HashSet<string> _granted = new HashSet<string>();
        readonly HashSet<string> _denied = new HashSet<string>();

        public Intent Intent { get; set; } = new Intent();
        public Android.Views.Window Window { get; } = new Android.Views.Window();
        public Android.Content.Res.Resources Resources { get; } = new Android.Content.Res.Resources();

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        /// <summary>
        /// Finish does nothing in this stub, while Android closes the activity and destroys it.
        /// </summary>
        public void Finish() { }
        /// <summary>
        /// The theme id is ignored here, while Android applies that theme to the activity.
        /// </summary>
        public void SetTheme(int resId) { }

        public virtual Android.Views.View OnCreateView(Android.Views.View parent, string name, Context context, Android.Util.IAttributeSet attrs)
        {
            return null;
        }

        public Permission CheckSelfPermission(string permission)
        {
            // A permission counts as granted here only once the user allowed it through
            // RequestPermissions in this run, while Android grants normal-protection permissions
            // from the manifest at install.
            return _granted.Contains(permission) ? Permission.Granted : Permission.Denied;
        }

        public bool ShouldShowRequestPermissionRationale(string permission)
        {
            // This stub gives true for every permission whose last answer was Deny, while Android
            // gives false once the user has chosen not to be asked again.
            return _denied.Contains(permission);
        }

        /// <summary>Shows the system's permission dialog on the host's screen; the answer comes back through OnRequestPermissionsResult.</summary>
        public void RequestPermissions(string[] permissions, int requestCode)
        {
            Host.RequestPermissions(this, permissions, requestCode);
        }

        internal void RecordPermissionAnswer(string[] permissions, bool granted)
        {
            foreach (var p in permissions)
            {
                (granted ? _granted : _denied).Add(p);
                (granted ? _denied : _granted).Remove(p);
            }
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [Android.Runtime.GeneratedEnum] Permission[] grantResults) { }

        internal void Create(Bundle bundle) { OnCreate(bundle); }
    }
}
