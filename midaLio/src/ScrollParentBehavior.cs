/*
 * Attached boolean property for WPF elements. Setting it true hooks PreviewMouseWheel, so the
 * element swallows wheel input and raises a new MouseWheel event from itself, which bubbles up to
 * its ancestors. Setting it false unhooks the handler.
 */
using System.Windows;
using System.Windows.Input;

public static class ScrollParentBehavior {
  public static readonly DependencyProperty ScrollParentProperty =
    DependencyProperty.RegisterAttached(
      StringDecoder.Decode("+YBmNRalkOHYhnou"),
      typeof(bool),
      typeof(ScrollParentBehavior),
      new PropertyMetadata((object)false, new PropertyChangedCallback(OnScrollParentChanged)));

  public static bool GetScrollParent(DependencyObject element) =>
    (bool)element.GetValue(ScrollParentProperty);

  public static void SetScrollParent(DependencyObject element, bool value) =>
    element.SetValue(ScrollParentProperty, (object)value);

  /// <summary>
  /// Targets that are not UIElements are ignored.
  /// </summary>
  private static void OnScrollParentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
    if (d is not UIElement element) {
      return;
    }
    if ((bool)e.NewValue) {
      element.PreviewMouseWheel += OnPreviewMouseWheel;
    } else {
      element.PreviewMouseWheel -= OnPreviewMouseWheel;
    }
  }

  private static void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e) {
    // Marking the preview handled keeps descendants such as an inner scroll viewer from acting on
    // the wheel. The new event carries the same device, timestamp and delta, so whoever receives
    // it scrolls by the same amount.
    e.Handled = true;
    var args = new MouseWheelEventArgs(
      e.MouseDevice,
      e.Timestamp,
      e.Delta) { RoutedEvent = UIElement.MouseWheelEvent };
    var forwarded = args;
    ((UIElement)sender).RaiseEvent((RoutedEventArgs)forwarded);
  }
}
