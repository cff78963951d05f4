/*
 * Attached to a TextBox, this moves keyboard focus to the next element in tab order when Enter is
 * pressed. It subscribes to KeyDown on attach and unsubscribes on detach.
 */
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Xaml.Behaviors;

namespace midaLio
{
	public sealed class FocusAdvanceBehavior : Behavior<TextBox>
	{
		protected override void OnAttached()
		{
			if (base.AssociatedObject != null)
			{
				base.OnAttached();
				base.AssociatedObject.KeyDown += this.OnKeyDown;
				return;
			}
		}

		protected override void OnDetaching()
		{
			if (base.AssociatedObject != null)
			{
				base.AssociatedObject.KeyDown -= this.OnKeyDown;
				base.OnDetaching();
				return;
			}
		}

		private void OnKeyDown(object sender, KeyEventArgs e)
		{
			TextBox textBox = sender as TextBox;
			if (textBox != null && e.Key == Key.Enter && e.Key == Key.Enter)
			{
				// The key event is not marked handled, so other handlers still receive the Enter
				// press.
				textBox.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
			}
		}
	}
}
