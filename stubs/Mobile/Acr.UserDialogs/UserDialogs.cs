// Stands in for Acr.UserDialogs (package not served here): the dialogs the app opens. With no screen of its own,
// it keeps what is shown (the loading title, the alerts, the open confirm) for the console host to print, and
// the host answers a confirm with Answer.
using System;
using System.Collections.Generic;

namespace Acr.UserDialogs
{
    public interface IUserDialogs
    {
        void ShowLoading(string title = null);
        void HideLoading();
        IDisposable Alert(string message, string title = null, string okText = null);
        IDisposable Confirm(ConfirmConfig config);
    }

    public class ConfirmConfig
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public string OkText { get; set; }
        public string CancelText { get; set; }
        public Action<bool> OnAction { get; set; }
    }

    public class UserDialogs : IUserDialogs
    {
        public static IUserDialogs Instance { get; set; } = new UserDialogs();

        /// <summary>The loading title while loading is shown, else null.</summary>
        public string Loading { get; private set; }

        /// <summary>Alerts shown and not yet dismissed, oldest first.</summary>
        public List<string> Alerts { get; } = new List<string>();

        /// <summary>The confirm waiting for an answer, else null.</summary>
        public ConfirmConfig OpenConfirm { get; private set; }

        public void ShowLoading(string title = null) => Loading = title ?? "";

        public void HideLoading() => Loading = null;

        public IDisposable Alert(string message, string title = null, string okText = null)
        {
            var text = title == null ? message : title + ": " + message;
            Alerts.Add(text);
            return new Dismiss(() => Alerts.Remove(text));
        }

        public IDisposable Confirm(ConfirmConfig config)
        {
            OpenConfirm = config;
            return new Dismiss(() => { if (OpenConfirm == config) OpenConfirm = null; });
        }

        /// <summary>Answers the open confirm as its OK (true) or cancel (false) button would.</summary>
        public void Answer(bool ok)
        {
            var config = OpenConfirm ?? throw new InvalidOperationException("No confirm is open");
            OpenConfirm = null;
            config.OnAction?.Invoke(ok);
        }

        sealed class Dismiss : IDisposable
        {
            readonly Action action;
            public Dismiss(Action action) => this.action = action;
            public void Dispose() => action();
        }
    }
}
