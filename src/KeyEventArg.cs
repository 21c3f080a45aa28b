/*
 * Carries one integer key code for an event, fixed at construction.
 */
using System;

namespace windows_webview
{
    public class KeyEventArg : EventArgs
    {
        public KeyEventArg(int keyCode)
        {
            KeyCode = keyCode;
        }

        public int KeyCode { get; }
    }
}
