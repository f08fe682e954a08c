// Stand-in for Acr.UserDialogs: alerts, confirmations, loading and progress dialogs shown on the host's text screen,
// each waiting for the user's answer there.
using System;
using System.Threading;
using System.Threading.Tasks;
using Android.App;

namespace Acr.UserDialogs
{
    public interface IProgressDialog : IDisposable
    {
        string Title { get; set; }
        int PercentComplete { get; set; }
        bool IsShowing { get; }
        void Show();
        void Hide();
    }

    public interface IUserDialogs
    {
        Task AlertAsync(string message, string title = null, string okText = null, CancellationToken? cancelToken = null);
        Task<bool> ConfirmAsync(string message, string title = null, string okText = null, string cancelText = null, CancellationToken? cancelToken = null);
        void ShowLoading(string title = null);
        void HideLoading();
        IProgressDialog Loading(string title = null, Action onCancel = null, string cancelText = null, bool show = true);
        IProgressDialog Progress(string title = null, Action onCancel = null, string cancelText = null, bool show = true);
    }

    public static class UserDialogs
    {
        public static IUserDialogs Instance { get; set; }

        public static void Init(Activity activity)
        {
            // The activity is ignored in this stub, where Acr.UserDialogs uses it to show native
            // dialogs.
            Instance = new ScreenUserDialogs();
        }
    }

    class ScreenUserDialogs : IUserDialogs
    {
        IProgressDialog _loading;

        public async Task AlertAsync(string message, string title = null, string okText = null, CancellationToken? cancelToken = null)
        {
            await Host.ShowDialog(title, message, new[] { okText ?? "OK" }, cancelToken ?? CancellationToken.None);
        }

        public async Task<bool> ConfirmAsync(string message, string title = null, string okText = null, string cancelText = null, CancellationToken? cancelToken = null)
        {
            return await Host.ShowDialog(title, message, new[] { okText ?? "OK", cancelText ?? "Cancel" }, cancelToken ?? CancellationToken.None) == 0;
        }

        public void ShowLoading(string title = null)
        {
            if (_loading != null)
                _loading.Title = title;
            else
                _loading = Loading(title);
        }

        public void HideLoading()
        {
            _loading?.Hide();
            _loading = null;
        }

        public IProgressDialog Loading(string title = null, Action onCancel = null, string cancelText = null, bool show = true)
        {
            // onCancel and cancelText are ignored, so no cancel button is offered and onCancel is
            // never called, unlike Acr.UserDialogs.
            return new StatusDialog("loading", title, false, show);
        }

        public IProgressDialog Progress(string title = null, Action onCancel = null, string cancelText = null, bool show = true)
        {
            // onCancel and cancelText are ignored here too, unlike Acr.UserDialogs, whose progress
            // dialog can offer a cancel button that calls onCancel.
            return new StatusDialog("progress", title, true, show);
        }
    }

    /// <summary>A loading or progress dialog: one status line under the page while it shows.</summary>
    class StatusDialog : IProgressDialog, Host.IStatusLine
    {
        readonly string _kind;
        readonly bool _showPercent;
        string _title;
        int _percent;

        public StatusDialog(string kind, string title, bool showPercent, bool show)
        {
            _kind = kind;
            _title = title;
            _showPercent = showPercent;
            if (show) Show();
        }

        public string Title { get { return _title; } set { _title = value; Host.Invalidate(); } }
        public int PercentComplete { get { return _percent; } set { _percent = value; Host.Invalidate(); } }
        public bool IsShowing { get; private set; }
        public string StatusText { get { return "(" + _kind + ": " + (_title ?? "") + (_showPercent ? " " + _percent + "%" : "") + ")"; } }

        public void Show() { IsShowing = true; Host.ShowStatus(this); }
        public void Hide() { IsShowing = false; Host.HideStatus(this); }
        public void Dispose() { Hide(); }
    }
}
