// Stand-in for Plugin.Permissions: runtime permissions through the current activity; answers arrive via OnRequestPermissionsResult.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Plugin.CurrentActivity;
using Plugin.Permissions.Abstractions;

namespace Plugin.Permissions.Abstractions
{
    /// <summary>
    /// The library's Permission enum names many permissions, such as Camera and Storage. This stub
    /// has only Unknown and Location, and Names maps every value except Location to no Android
    /// names, so checking one of them gives Unknown.
    /// </summary>
    public enum Permission { Unknown, Location }

    /// <summary>
    /// The library also reports statuses such as Disabled and Restricted, which this stub never
    /// produces.
    /// </summary>
    public enum PermissionStatus { Denied, Granted, Unknown }
}

namespace Plugin.Permissions
{
    public static class CrossPermissions
    {
        public static PermissionsImplementation Current { get { return PermissionsImplementation.Current; } }
    }

    public class PermissionsImplementation
    {
        const int RequestCode = 25;

        TaskCompletionSource<Dictionary<Permission, PermissionStatus>> _pending;
        Permission[] _requested;

        public static PermissionsImplementation Current { get; } = new PermissionsImplementation();

        static string[] Names(Permission permission)
        {
            return permission == Permission.Location
                ? new[] { "android.permission.ACCESS_COARSE_LOCATION", "android.permission.ACCESS_FINE_LOCATION" }
                : new string[0];
        }

        static Android.App.Activity Activity { get { return CrossCurrentActivity.Current.Activity; } }

        public Task<PermissionStatus> CheckPermissionStatusAsync(Permission permission)
        {
            var names = Names(permission);
            if (names.Length == 0) return Task.FromResult(PermissionStatus.Unknown);
            var granted = names.All(n => Activity.CheckSelfPermission(n) == Android.Content.PM.Permission.Granted);
            return Task.FromResult(granted ? PermissionStatus.Granted : PermissionStatus.Denied);
        }

        public Task<bool> ShouldShowRequestPermissionRationaleAsync(Permission permission)
        {
            return Task.FromResult(Names(permission).Any(n => Activity.ShouldShowRequestPermissionRationale(n)));
        }

        /// <summary>Asks the system for the permissions not yet granted; completes when the answer comes back.</summary>
        public async Task<Dictionary<Permission, PermissionStatus>> RequestPermissionsAsync(params Permission[] permissions)
        {
            if (_pending != null) return await _pending.Task;
            var results = new Dictionary<Permission, PermissionStatus>();
            foreach (var p in permissions)
            {
                results[p] = await CheckPermissionStatusAsync(p);
            }
            var ask = results.Where(r => r.Value == PermissionStatus.Denied).Select(r => r.Key).ToArray();
            if (ask.Length == 0) return results;

            _pending = new TaskCompletionSource<Dictionary<Permission, PermissionStatus>>();
            _requested = ask;
            Activity.RequestPermissions(ask.SelectMany(Names).ToArray(), RequestCode);
            foreach (var answer in await _pending.Task)
            {
                results[answer.Key] = answer.Value;
            }
            return results;
        }

        public void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults)
        {
            if (requestCode != RequestCode || _pending == null) return;
            var answers = new Dictionary<Permission, PermissionStatus>();
            foreach (var p in _requested)
            {
                var granted = Names(p).All(n =>
                {
                    var i = System.Array.IndexOf(permissions, n);
                    return i >= 0 && i < grantResults.Length && grantResults[i] == Android.Content.PM.Permission.Granted;
                });
                answers[p] = granted ? PermissionStatus.Granted : PermissionStatus.Denied;
            }
            var pending = _pending;
            _pending = null;
            pending.SetResult(answers);
        }
    }
}
