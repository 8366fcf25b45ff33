// Stand-in for the Acr.UserDialogs package: UserDialogs.Instance. There is no screen here, so
// every dialog it is asked to show is recorded in Shown. Confirm and Prompt take their answer
// from ConfirmAnswers and PromptAnswers, which the caller fills as a user would answer, and
// cancel when the queue is empty. The answer is handed to OnAction before Confirm or Prompt
// returns.

using System;
using System.Collections.Generic;

namespace Acr.UserDialogs
{
    public class UserDialogs
    {
        public static UserDialogs Instance { get; } = new UserDialogs();

        public List<ShownDialog> Shown { get; } = new List<ShownDialog>();

        public Queue<bool> ConfirmAnswers { get; } = new Queue<bool>();

        // The text the user types; null cancels.
        public Queue<string> PromptAnswers { get; } = new Queue<string>();

        // True while a loading indicator is shown.
        public bool IsLoading { get; private set; }

        public void Alert(string message, string title = null, string okText = null)
        {
            Record("Alert", title, message);
        }

        public void Confirm(ConfirmConfig config)
        {
            Record("Confirm", config.Title, config.Message);
            bool answer;
            lock (ConfirmAnswers)
            {
                answer = ConfirmAnswers.Count > 0 && ConfirmAnswers.Dequeue();
            }
            config.OnAction?.Invoke(answer);
        }

        public void Prompt(PromptConfig config)
        {
            Record("Prompt", config.Title, config.Message);
            string text;
            lock (PromptAnswers)
            {
                text = PromptAnswers.Count > 0 ? PromptAnswers.Dequeue() : null;
            }
            config.OnAction?.Invoke(new PromptResult(text != null, text ?? string.Empty));
        }

        public void ShowLoading(string title = null)
        {
            Record("Loading", title, null);
            IsLoading = true;
        }

        public void HideLoading()
        {
            IsLoading = false;
        }

        public IProgressDialog Loading(string title, Action onCancel, string cancelText)
        {
            return new ProgressDialog(this, title);
        }

        private void Record(string kind, string title, string message)
        {
            lock (Shown)
            {
                Shown.Add(new ShownDialog(kind, title, message));
            }
        }

        private class ProgressDialog : IProgressDialog
        {
            private readonly UserDialogs _owner;
            private readonly string _title;

            public ProgressDialog(UserDialogs owner, string title)
            {
                _owner = owner;
                _title = title;
            }

            public void Show()
            {
                _owner.ShowLoading(_title);
            }

            public void Dispose()
            {
                _owner.HideLoading();
            }
        }
    }

    public class ShownDialog
    {
        public ShownDialog(string kind, string title, string message)
        {
            Kind = kind;
            Title = title;
            Message = message;
        }

        // "Alert", "Confirm", "Prompt" or "Loading".
        public string Kind { get; }

        public string Title { get; }

        public string Message { get; }

        public override string ToString()
        {
            return Kind + ": " + Title + ": " + Message;
        }
    }
}
