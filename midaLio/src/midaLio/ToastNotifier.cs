/*
 * Manages a shared observable list of toast notifications that a WPF view can bind to. The Show
 * methods build a notification, add it and schedule its dismissal; ShowBusy adds one with no
 * dismissal and returns it, so the caller can later turn it into a success or an error with
 * UpdateSuccess or UpdateError. Dismissal marks a notification as closing and removes it 250 ms
 * later. Every change to the list and every timer goes through ExecuteOnUI, which keeps them on
 * the UI dispatcher.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Zenvatix.Matter.Core.Utilities.Onboarding;
using Zenvatix.Matter.Shared;
using ThreadState = System.Threading.ThreadState;
using Thread = System.Threading.Thread;

namespace midaLio
{
    public static class ToastNotifier
    {
        private static readonly TimeSpan InfoNotificationDuration = TimeSpan.FromSeconds(4);
        private static readonly TimeSpan WarningNotificationDuration = TimeSpan.FromSeconds(6);
        private static readonly TimeSpan ActionNotificationDuration = TimeSpan.FromSeconds(8);
        /// <summary>
        /// Gap between IsClosing being set and the item leaving the list, e.g. an info toast gets
        /// Dismiss at 4 s and is removed at about 4.25 s.
        /// </summary>
        private static readonly TimeSpan NotificationRemovalDelay = TimeSpan.FromMilliseconds(250);
        private static readonly TimeSpan BusyTimeout = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Only changed on the UI thread, either through ExecuteOnUI or from a timer tick created
        /// there.
        /// </summary>
        public static ObservableCollection<NotificationViewModel> Notifications { get; } = new();

        public static void ShowInfo(string message, string title)
        {
            AddCoreNotification(new NotificationViewModel
            {
                Title = title,
                Message = message,
                Severity = MessageSeverity.Info,
                
            }, InfoNotificationDuration);
        }

        public static void ShowSuccess(string message, string title)
        {
            AddCoreNotification(new NotificationViewModel
            {
                Title = title,
                Message = message,
                Severity = MessageSeverity.Success,
            }, InfoNotificationDuration);
        }

        public static void ShowWarning(string message, string title)
        {
            AddCoreNotification(new NotificationViewModel
            {
                Title = title,
                Message = message,
                Severity = MessageSeverity.Warning,
            }, WarningNotificationDuration);
        }

        public static void ShowError(string message, string title, string actionText, Action action)
        {
            AddCoreNotification(CreateActionNotification(message, title, actionText, action), ActionNotificationDuration);
        }

        /// <summary>
        /// No removal is scheduled here: the notification stays until it is updated, dismissed, or
        /// turned into an error by the busy watch.
        /// </summary>
        public static NotificationViewModel ShowBusy(string message, string title, string timeoutMessage)
        {
            var notification = new NotificationViewModel
            {
                Title = title,
                Message = message,
                Severity = MessageSeverity.Info,
                IsBusy = true,
            };

            ExecuteOnUI(() => Notifications.Add(notification));

            // A null or empty timeout message means no watch, so a busy toast that is never
            // updated stays on screen.
            if (!string.IsNullOrEmpty(timeoutMessage))
            {
                StartBusyWatch(notification, timeoutMessage);
            }

            return notification;
        }

        public static void UpdateSuccess(this NotificationViewModel notification, string message, string title)
        {
            if (notification == null)
            {
                return;
            }

            ExecuteOnUI(() =>
            {
                notification.IsBusy = false;
                notification.Severity = MessageSeverity.Success;
                // A null title keeps the busy title, while the message is always replaced.
                if (title!= null)
                {
                    notification.Title = title;
                }
                notification.Message = message;
                // Adds it back only if it has already left the list, so a busy toast that is still
                // showing is not added twice.
                AddCoreNotification(notification);
            });
            RemoveWithDelay(notification, InfoNotificationDuration);
        }

        public static void UpdateError(this NotificationViewModel notification, string message, string actionText, Action action)
        {
            if (notification == null)
            {
                return;
            }

            ExecuteOnUI(() =>
            {
                notification.IsBusy = false;
                notification.Severity = MessageSeverity.Error;
                notification.Message = message;
                notification.ActionText = actionText;
                // Setting the command on every call clears any earlier action when action is null;
                // when set, the command dismisses the toast first and then runs the action.
                notification.ActionCommand = action == null ? null : new RelayCommand(_ => { Dismiss(notification); action(); }, null);
                AddCoreNotification(notification);
            });
            RemoveWithDelay(notification, ActionNotificationDuration);
        }
        
        /// <summary>
        /// Runs only inside ExecuteOnUI lambdas, so its check and its add happen on the UI thread.
        /// </summary>
        private static void AddCoreNotification(NotificationViewModel notification)
        {
            if (Notifications.Contains(notification))
            {
                return;
            }

            notification.IsClosing = false;
            Notifications.Add(notification);
        }

        public static void Dismiss(NotificationViewModel notification)
        {
            ExecuteOnUI(() =>
            {
                if (!Notifications.Contains(notification))
                {
                    return;
                }

                // Flagging before removal lets the view react to IsClosing during the 250 ms
                // before the item goes.
                notification.IsClosing = true;

                // Each call makes its own timer, so a second Dismiss inside the window starts a
                // second removal; the later Remove finds nothing and returns false.
                var removalTimer = new DispatcherTimer
                {
                    Interval = NotificationRemovalDelay,
                };

                removalTimer.Tick += (_, _) =>
                {
                    removalTimer.Stop();
                    Notifications.Remove(notification);
                };
                removalTimer.Start();
            });
        }

        private static NotificationViewModel CreateActionNotification(string message, string title, string actionText, Action action)
        {
            var notification = new NotificationViewModel
            {
                Title = title,
                Message = message,
                Severity = MessageSeverity.Error,
                ActionText = actionText,
            };

            if (action != null)
            {
                notification.ActionCommand = new RelayCommand(_ =>
                {
                    Dismiss(notification);
                    action();
                }, null);
            }

            return notification;
        }

        /// <summary>
        /// The removal timer starts right after the add, so a toast is on screen for its duration
        /// plus the 250 ms removal delay.
        /// </summary>
        private static void AddCoreNotification(NotificationViewModel notification, TimeSpan duration)
        {
            ExecuteOnUI(() => Notifications.Add(notification));
            RemoveWithDelay(notification, duration);
        }

        /// <summary>
        /// The timer is created inside ExecuteOnUI, so its tick runs on the UI dispatcher that owns
        /// the list.
        /// </summary>
        private static void StartBusyWatch(NotificationViewModel notification, string timeoutMessage)
        {
            ExecuteOnUI(() =>
            {
                var busyTimer = new DispatcherTimer
                {
                    Interval = BusyTimeout,
                };
                busyTimer.Tick += (_, _) =>
                {
                    busyTimer.Stop();
                    // If UpdateSuccess or UpdateError already cleared IsBusy within the two
                    // minutes, the tick does nothing; otherwise the toast becomes an error with no
                    // action.
                    if (notification.IsBusy)
                    {
                        UpdateError(notification, timeoutMessage, null, null);
                    }
                };
                busyTimer.Start();
            });
        }

        private static void RemoveWithDelay(NotificationViewModel notification, TimeSpan duration)
        {
            ExecuteOnUI(() =>
            {
                var removalTimer = new DispatcherTimer
                {
                    Interval = duration,
                };
                removalTimer.Tick += (_, _) =>
                {
                    removalTimer.Stop();
                    Dismiss(notification);
                };
                removalTimer.Start();
            });
        }

        /// <summary>
        /// With no application dispatcher, or when already on the UI thread, the action runs inline
        /// on the calling thread.
        /// </summary>
        private static void ExecuteOnUI(Action uiAction)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                uiAction();
                return;
            }

            // Invoke is synchronous, so a background caller waits until the UI thread has run the
            // action.
            dispatcher.Invoke(uiAction);
        }
    }
}
