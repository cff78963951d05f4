using System.Collections.Concurrent;
using Zenvatix.Matter.Core.Utilities.Onboarding;
using Zenvatix.Matter.Shared;

namespace midaLio
{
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
