// Stand-in for the Acr.UserDialogs package: the dialog settings and answers src uses.

using System;

namespace Acr.UserDialogs
{
    public class ConfirmConfig
    {
        public string Title { get; set; }

        public string Message { get; set; }

        /// <summary>
        /// OkText and CancelText start null in this stub, whereas the package's ConfirmConfig and
        /// PromptConfig start them with its default button texts.
        /// </summary>
        public string OkText { get; set; }

        public string CancelText { get; set; }

        public Action<bool> OnAction { get; set; }
    }

    public class PromptConfig
    {
        public string Title { get; set; }

        public string Message { get; set; }

        public string OkText { get; set; }

        public string CancelText { get; set; }

        public Action<PromptResult> OnAction { get; set; }
    }

    public class PromptResult
    {
        public PromptResult(bool ok, string text)
        {
            Ok = ok;
            Text = text;
        }

        public bool Ok { get; }

        public string Text { get; }
    }

    public interface IProgressDialog : IDisposable
    {
        void Show();
    }
}
