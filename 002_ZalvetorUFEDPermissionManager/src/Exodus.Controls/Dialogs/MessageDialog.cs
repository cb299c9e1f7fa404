/*
 * Wraps a standard modal message box whose text, title and buttons are fixed at construction, and
 * reports the pressed button both as the return value and through the Closed event.
 */
using System;
using System.Windows;

namespace Exodus.Controls.Dialogs
{
    /// <summary>
    /// A message box that tells, through Closed, which button was chosen.
    /// </summary>
    public class MessageDialog
    {
        public const MessageBoxResult ButtonYes = MessageBoxResult.Yes;

        private readonly string _message;
        private readonly string _title;
        private readonly MessageBoxButton _buttons;

        public event Action<MessageBoxResult> Closed;

        public MessageDialog(string message, string title, MessageBoxButton buttons)
        {
            _message = message;
            _title = title;
            _buttons = buttons;
        }

        public MessageBoxResult ShowDialog()
        {
            var result = MessageBox.Show(_message, _title, _buttons);
            // Closed fires synchronously once the box is dismissed, before ShowDialog returns;
            // with no subscriber it is skipped.
            if (Closed != null)
            {
                Closed(result);
            }
            return result;
        }
    }
}
