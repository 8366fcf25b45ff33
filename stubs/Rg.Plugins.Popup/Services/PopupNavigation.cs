// Stand-in for the Rg.Plugins.Popup package: PopupNavigation, the stack of open popups that
// PushPopupAsync and PopPopupAsync keep.

using System;
using System.Collections.Generic;
using Rg.Plugins.Popup.Pages;

namespace Rg.Plugins.Popup.Services
{
    public class PopupNavigation
    {
        private readonly List<PopupPage> _stack = new List<PopupPage>();

        public static PopupNavigation Instance { get; } = new PopupNavigation();

        // The open popups, the newest last.
        public IReadOnlyList<PopupPage> PopupStack => _stack;

        internal void Push(PopupPage page)
        {
            lock (_stack)
            {
                _stack.Add(page);
            }
            page.SendAppearing();
        }

        internal void Pop()
        {
            PopupPage page;
            lock (_stack)
            {
                if (_stack.Count == 0)
                    throw new InvalidOperationException("No popup is open.");
                page = _stack[_stack.Count - 1];
                _stack.RemoveAt(_stack.Count - 1);
            }
            page.SendDisappearing();
        }
    }
}
