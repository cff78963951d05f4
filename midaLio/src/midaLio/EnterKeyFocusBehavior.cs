/*
 * Attached to a TextBox, moves keyboard focus to the next control in tab order when Enter is
 * pressed. The behavior subscribes to KeyDown on attach and unsubscribes on detach, so a detached
 * box no longer keeps the handler.
 */
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Xaml.Behaviors;

namespace midaLio
{
    public sealed class EnterKeyFocusBehavior : Behavior<TextBox>
    {
        protected override void OnAttached()
        {
            if (AssociatedObject is not null)
            {
                base.OnAttached();
                AssociatedObject.KeyDown += OnTextBoxKeyDown;
            }
        }
        protected override void OnDetaching()
        {
            if (AssociatedObject is not null)
            {
                AssociatedObject.KeyDown -= OnTextBoxKeyDown;
                base.OnDetaching();
            }
        }
        private void OnTextBoxKeyDown(object sender, KeyEventArgs e)
        {
            if (sender is not TextBox textBox) return;
            // Key.Enter and Key.Return share one value in WPF, so this test holds exactly when
            // Enter is pressed. The event is not marked handled, so other KeyDown handlers still
            // receive it.
            if (e.Key == Key.Enter && e.Key == Key.Return)
            {
                textBox.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
        }
    }
}
