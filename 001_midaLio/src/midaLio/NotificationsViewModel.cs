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
        private static readonly TimeSpan NotificationRemovalDelay = TimeSpan.FromMilliseconds(250);
        private static readonly TimeSpan BusyTimeout = TimeSpan.FromMinutes(2);

        public static ObservableCollection<ProgressController> Notifications { get; } = new();

        public static void ShowInfo(string message, string title)
        {
            AddCoreNotification(new ProgressController
            {
                Title = title,
                Message = message,
                Severity = MessageSeverity.Info,
                
            }, InfoNotificationDuration);
        }

        public static void ShowSuccess(string message, string title)
        {
            AddCoreNotification(new ProgressController
            {
                Title = title,
                Message = message,
                Severity = MessageSeverity.Success,
            }, InfoNotificationDuration);
        }

        public static void ShowWarning(string message, string title)
        {
            AddCoreNotification(new ProgressController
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

        public static ProgressController ShowBusy(string message, string title, string timeoutMessage)
        {
            var notification = new ProgressController
            {
                Title = title,
                Message = message,
                Severity = MessageSeverity.Info,
                IsBusy = true,
            };

            ExecuteOnUI(() => Notifications.Add(notification));

            if (!string.IsNullOrEmpty(timeoutMessage))
            {
                StartBusyWatch(notification, timeoutMessage);
            }

            return notification;
        }

        public static void UpdateSuccess(this ProgressController notification, string message, string title)
        {
            if (notification == null)
            {
                return;
            }

            ExecuteOnUI(() =>
            {
                notification.IsBusy = false;
                notification.Severity = MessageSeverity.Success;
                if (title!= null)
                {
                    notification.Title = title;
                }
                notification.Message = message;
                AddCoreNotification(notification);
            });
            RemoveWithDelay(notification, InfoNotificationDuration);
        }

        public static void UpdateError(this ProgressController notification, string message, string actionText, Action action)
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
                notification.ActionCommand = action == null ? null : new DelegateCommand(_ => { Dismiss(notification); action(); }, null);
                AddCoreNotification(notification);
            });
            RemoveWithDelay(notification, ActionNotificationDuration);
        }
        
        private static void AddCoreNotification(ProgressController notification)
        {
            if (Notifications.Contains(notification))
            {
                return;
            }

            notification.IsClosing = false;
            Notifications.Add(notification);
        }

        public static void Dismiss(ProgressController notification)
        {
            ExecuteOnUI(() =>
            {
                if (!Notifications.Contains(notification))
                {
                    return;
                }

                notification.IsClosing = true;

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

        private static ProgressController CreateActionNotification(string message, string title, string actionText, Action action)
        {
            var notification = new ProgressController
            {
                Title = title,
                Message = message,
                Severity = MessageSeverity.Error,
                ActionText = actionText,
            };

            if (action != null)
            {
                notification.ActionCommand = new DelegateCommand(_ =>
                {
                    Dismiss(notification);
                    action();
                }, null);
            }

            return notification;
        }

        private static void AddCoreNotification(ProgressController notification, TimeSpan duration)
        {
            ExecuteOnUI(() => Notifications.Add(notification));
            RemoveWithDelay(notification, duration);
        }

        private static void StartBusyWatch(ProgressController notification, string timeoutMessage)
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
                    if (notification.IsBusy)
                    {
                        UpdateError(notification, timeoutMessage, null, null);
                    }
                };
                busyTimer.Start();
            });
        }

        private static void RemoveWithDelay(ProgressController notification, TimeSpan duration)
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

        private static void ExecuteOnUI(Action uiAction)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                uiAction();
                return;
            }

            dispatcher.Invoke(uiAction);
        }
    }

    public sealed class PairingRequestQueue : IDisposable
    {
        private const int MaxPendingRequests = 10;

        public PairingRequestQueue(Func<QrCodePayload, IDeviceStatusListener, Task<OperationResult>> createCommissionCallback)
        {
            _commissionCallback = createCommissionCallback;
            _ = Task.Run(ProcessQueueAsync);
        }
        

        public void SubscribeResult(EventHandler<OperationResult> value)
        {
            EventHandler<OperationResult> previousHandler = _resultReceived;
            EventHandler<OperationResult> comparand;
            do
            {
                comparand = previousHandler;
                var currentHandler = (EventHandler<OperationResult>)Delegate.Combine(comparand, value);
                previousHandler = Interlocked.CompareExchange(ref _resultReceived, currentHandler, comparand);
            }
            while (previousHandler != comparand);
        }

        public void UnsubscribeResult(EventHandler<OperationResult> value)
        {
            EventHandler<OperationResult> previousHandler = _resultReceived;
            EventHandler<OperationResult> comparand;
            do
            {
                comparand = previousHandler;
                var currentHandler = (EventHandler<OperationResult>)Delegate.Remove(comparand, value);
                previousHandler = Interlocked.CompareExchange(ref _resultReceived, currentHandler, comparand);
            }
            while (previousHandler != comparand);
        }

        public bool TryEnqueue(QrCodePayload payload, IDeviceStatusListener listener)
        {
            if (_disposed || _queue.Count >= MaxPendingRequests)
            {
                return false;
            }

            _queue.Enqueue(new PairingRequest(payload, listener));
            _signal.Release();
            return true;
        }

        private async Task ProcessQueueAsync()
        {
            while (!_cancellation.IsCancellationRequested)
            {
                try
                {
                    await _signal.WaitAsync(_cancellation.Token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                if (_cancellation.IsCancellationRequested || !_queue.TryDequeue(out var request))
                {
                    break;
                }

                OperationResult result;
                try
                {
                    result = await _commissionCallback(request.GetPayload(), request.GetContext());
                }
                catch (Exception ex)
                {
                    Logger.Error(StringDecoder.Decode("+YB1NCu8pfXP"), StringDecoder.Decode(""), StringDecoder.Decode("68NnORun4ObLing/Hum17s+bZD8ZvaXkxpoueg==") + ex.Message);
                    result = OperationResult.Failure(StringDecoder.Decode(""));
                    request.GetContext()?.OnStatusChanged(DeviceStatus.Failed, result.Message, null);
                }

                _resultReceived?.Invoke(this, result);
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            if (!_queue.IsEmpty)
            {
                Logger.Info(StringDecoder.Decode("+YB1NCu8pfXP"), StringDecoder.Decode("7opnKhW6pQ=="),
                    $"{StringDecoder.Decode("")}{_queue.Count}{StringDecoder.Decode("")}");
            }

            _cancellation.Cancel();
        }

        private sealed class PairingRequest
        {
            public PairingRequest(QrCodePayload payload, IDeviceStatusListener listener)
            {
                _payload = payload;
                _listener = listener;
            }

            public QrCodePayload GetPayload()
            {
                return _payload;
            }

            public IDeviceStatusListener GetContext()
            {
                return _listener;
            }

            private readonly QrCodePayload _payload;
            private readonly IDeviceStatusListener _listener;
        }

        private readonly Func<QrCodePayload, IDeviceStatusListener, Task<OperationResult>> _commissionCallback;
        private readonly ConcurrentQueue<PairingRequest> _queue = new();
        private readonly SemaphoreSlim _signal = new(0);
        private readonly CancellationTokenSource _cancellation = new();
        private bool _disposed;
        private EventHandler<OperationResult> _resultReceived;
    }
}
