/*
 * Holds the state of one network device in a WPF view: its address and port, its stored pairing
 * credentials and its licence status, and it runs the pair and verify handshakes over TCP.
 * StartSession closes any earlier connection, connects with a three-second limit and sends the
 * first message that BuildFirstMessage gets from a new CLinkPair or CLinkVerify session. It then
 * keeps one asynchronous read pending. OnReceive passes the bytes to the CLinkPacket framer, whose
 * MessageHandler is OnMessage. OnMessage advances the session and sends the next message, and
 * after a successful pairing it stores the device's identifier and public key. All of these
 * methods share one progress toast, which the result replaces when it arrives.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows;
using Zenvatix.Protocol.CompanionLink;

namespace midaLio
{
    public sealed partial class AppleTvDevice : ObservableBase
    {
        private static readonly Serilog.ILogger Logger = Serilog.Log.ForContext(StringDecoder.Decode("+YZ3LhOmrg=="), StringDecoder.Decode(""), false);

        /// <summary>
        /// The commands are created first because the setters and ClearCredentials call
        /// RaiseCanExecuteChanged on them. ClearCredentials then sets both credentials to empty
        /// strings, so IsPaired starts false, and it saves app state.
        /// </summary>
        public AppleTvDevice()
        {
            PairCommand = new RelayCommand(OnPair, CanPair);
            VerifyCommand = new RelayCommand(OnVerify, CanVerify);
            UnpairCommand = new RelayCommand(OnUnpair, CanUnpair);
            ClearCredentials();
        }

        private string name;

        public string Name
        {
            get => name;

            set
            {
                // A new name makes the old endpoint stale. The address and port are cleared
                // through their fields, so the setters' notifications are raised by hand here.
                // Pair and Verify are re-evaluated because both need an address and a port above
                // zero.
                if (name != value)
                {
                    name = value;
                    RaisePropertyChanged(StringDecoder.Decode("5IJ5Pw=="));
                    ipAddress = null;
                    port = 0;
                    RaisePropertyChanged(nameof(IpAddressString));
                    RaisePropertyChanged(nameof(Port));
                    RaisePropertyChanged(StringDecoder.Decode("+oxmLg=="));
                    PairCommand.RaiseCanExecuteChanged();
                    VerifyCommand.RaiseCanExecuteChanged();
                }
            }
        }

        private IPAddress ipAddress;

        /// <summary>
        /// Bindings use this text form, which shows a decoded placeholder while no address is set.
        /// </summary>
        public string IpAddressString => ipAddress?.ToString() ?? StringDecoder.Decode("/41/NBW+rg==");

        public IPAddress IpAddress
        {
            get => ipAddress;

            set
            {
                // The check compares references, so assigning a different IPAddress object with
                // the same value still counts as a change and raises the notifications.
                if (!ReferenceEquals(ipAddress, value))
                {
                    ipAddress = value;
                    RaisePropertyChanged(StringDecoder.Decode("45NVPh67pfPZ"));
                    RaisePropertyChanged(StringDecoder.Decode(""));
                    PairCommand.RaiseCanExecuteChanged();
                    VerifyCommand.RaiseCanExecuteChanged();
                }
            }
        }

        private ushort port;

        public ushort Port
        {
            get => port;

            set
            {
                if (port != value)
                {
                    port = value;
                    RaisePropertyChanged(StringDecoder.Decode("+oxmLg=="));
                    PairCommand.RaiseCanExecuteChanged();
                    VerifyCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// StartSession and OnReceive reuse this one buffer for every read. Each read asks for at
        /// most 2000 bytes, and only the count that EndReceive returns is passed to the framer.
        /// </summary>
        private readonly byte[] receiveBuffer = new byte[2000];

        private string key;

        public string Key
        {
            get => key;

            set
            {
                // Every change to the key saves and refreshes app state at once. IsCloudLicenced
                // can write this property from its getter, so a read of that property can also
                // cause a save.
                if (key != value)
                {
                    key = value;
                    AppState.Current.Save();
                    AppState.Current.Refresh();
                }
            }
        }

        private string id;

        public string Id
        {
            get => id;

            set
            {
                // Unlike the other properties, Id raises no change notification, so bindings will
                // not see updates to it.
                if (id != value)
                {
                    id = value;
                }
            }
        }

        private string appleTvUniqueIdentifier;

        public string AppleTvUniqueIdentifier
        {
            get => appleTvUniqueIdentifier;
            set
            {
                // Both credential setters call RaisePairingChanged, because IsPaired, the comments
                // and the licence status shown in the view all depend on them.
                if (appleTvUniqueIdentifier != value)
                {
                    appleTvUniqueIdentifier = value;
                    RaisePairingChanged();
                }
            }
        }

        private string appleTvPublicKey;

        public string AppleTvPublicKey
        {
            get => appleTvPublicKey;
            set
            {
                if (appleTvPublicKey != value)
                {
                    appleTvPublicKey = value;
                    RaisePairingChanged();
                }
            }
        }

        private void RaisePairingChanged()
        {
            RaisePropertyChanged(nameof(IsPaired));
            RaisePropertyChanged(nameof(PairedComment));
            RaisePropertyChanged(StringDecoder.Decode("45BEOxO7peQ="));
            RaisePropertyChanged(nameof(TallyComment));
            RaisePropertyChanged(nameof(LicenceStatus));
            RaisePropertyChanged("StatusColor");
        }

        /// <summary>
        /// The device counts as paired only when both credentials are non-empty. ClearCredentials
        /// therefore unpairs it by setting both to empty strings.
        /// </summary>
        public bool IsPaired => !string.IsNullOrEmpty(AppleTvUniqueIdentifier) && !string.IsNullOrEmpty(AppleTvPublicKey);

        private bool isLicenced;

        public bool IsLicenced
        {
            get => isLicenced;
            set => isLicenced = value;
        }

        public bool IsCloudLicenced
        {
            get
            {
                // If the trimmed key equals one decoded value, it is cleared through the Key
                // setter, which saves and refreshes app state. After that, a blank or whitespace
                // key means the device is licensed through the cloud, and any other key means an
                // offline key.
                if (Key?.Trim() == StringDecoder.Decode("h845"))
                {
                    Key = string.Empty;
                }

                return string.IsNullOrWhiteSpace(Key);
            }
        }

        private int pairIndex;

        public int PairIndex
        {
            get => pairIndex;

            set
            {
                // The value is stored without checking whether it changed, so every assignment
                // raises notifications for the tally and for IsKeyValid, which both read it.
                pairIndex = value;
                RaisePropertyChanged(StringDecoder.Decode(""));
                RaisePropertyChanged(nameof(LicenceTally));
                RaisePropertyChanged(nameof(IsKeyValid));
            }
        }

        private int cloudLicenceIndex;

        public int CloudLicenceIndex
        {
            get => cloudLicenceIndex;

            set
            {
                cloudLicenceIndex = value;
                RaisePropertyChanged(nameof(LicenceStatus));
                RaisePropertyChanged(nameof(TallyComment));
                RaisePropertyChanged("StatusColor");
            }
        }

        private int licenceCount;

        public int LicenceCount
        {
            get => licenceCount;

            set
            {
                licenceCount = value;
                RaisePropertyChanged(nameof(LicenceTally));
                RaisePropertyChanged(nameof(IsKeyValid));
            }
        }

        /// <summary>
        /// For example, PairIndex 2 and LicenceCount 5 give "2", a decoded separator, then "5".
        /// </summary>
        public string LicenceTally => $"{PairIndex}{StringDecoder.Decode("hQ==")}{LicenceCount}";

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, this means either the cloud case or a valid
        /// offline key. The cloud case is a blank key, a non-zero count and an index no higher than
        /// the count. For example, index 3 of 5 with a blank key is valid, and any index is invalid
        /// when the count is 0. An offline key needs a non-blank key, so it cannot rescue the
        /// blank-key case.
        /// </summary>
        public bool IsKeyValid
            => PairIndex <= LicenceCount && string.IsNullOrWhiteSpace(Key) && LicenceCount != 0 || OfflineKeyValid;

        /// <summary>
        /// Validation runs only when the key, the name and the app's MAC address are all non-blank.
        /// The MAC address is normalized first, and the backing fields for name and key are passed
        /// to LicenceValidator together with two decoded strings.
        /// </summary>
        public bool OfflineKeyValid =>
            !(string.IsNullOrWhiteSpace(Key) || string.IsNullOrWhiteSpace(Name) ||
              string.IsNullOrWhiteSpace(AppState.Current.ProcMacAddr)) && LicenceValidator.Validate(StringDecoder.Decode("6Yx5Khunqe/Er300EQ=="), StringDecoder.Decode(""),
                SerialNumberEncoder.NormalizeMacAddress(AppState.Current.ProcMacAddr),
                name, key);

        private PairingState licenceStatus;

        public PairingState LicenceStatus
        {
            get
            {
                // The checks run in order, and the first that applies decides. A non-blank key
                // gives the offline result. With a cloud licence, a failed licence connection
                // gives StatusUnknown. Otherwise IsLicenced gives CloudPaired. Otherwise, free
                // licences left to assign give CloudNotPaired, and with none left the result
                // depends on IsPaired.
                if (!IsCloudLicenced)
                {
                    return OfflineKeyValid ? PairingState.OfflineKeyValid : PairingState.OfflineKeyInvalid;
                }

                if (IsCloudLicenced && AppState.Current.LicenceConnectionFailed)
                {
                    return PairingState.StatusUnknown;
                }

                if (IsLicenced)
                {
                    return PairingState.CloudPaired;
                }

                return AppState.Current.LicencesToAssign > 0 ? PairingState.CloudNotPaired :
                    !IsPaired ? PairingState.UnlicencedNotPaired : PairingState.UnlicencedPaired;
            }

            set
            {
                // The getter above computes its result every time, so assigning here only
                // refreshes TallyComment.
                licenceStatus = value;
                RaisePropertyChanged(nameof(TallyComment));
            }
        }

        public string TallyComment
        {
            get
            {
                // Maps each licence state to a decoded message for the view, and any other enum
                // value gives an empty string.
                return LicenceStatus switch
                {
                    PairingState.UnlicencedNotPaired => StringDecoder.Decode(""),
                    PairingState.UnlicencedPaired => StringDecoder.Decode(""),
                    PairingState.CloudNotPaired =>
                        StringDecoder.Decode(""),
                    PairingState.CloudPaired => StringDecoder.Decode(""),
                    PairingState.OfflineKeyValid => StringDecoder.Decode(""),
                    PairingState.OfflineKeyInvalid => StringDecoder.Decode(""),
                    PairingState.StatusUnknown => StringDecoder.Decode(""),
                    _ => string.Empty
                };
            }
        }

        public string PairedComment => IsPaired ? StringDecoder.Decode("") : StringDecoder.Decode("");
        
        /// <summary>
        /// First refreshes shared app state, then raises notifications for the properties the view
        /// binds to, so they are all read again. Finally it re-evaluates all three commands,
        /// including Unpair, which Name and Port changes do not refresh.
        /// </summary>
        public void ResetPairing()
        {
            AppState.Current.Refresh();
            
            RaisePropertyChanged(StringDecoder.Decode("5IJ5Pw=="));
            RaisePropertyChanged(StringDecoder.Decode("45NVPh67pfPZ"));
            RaisePropertyChanged(StringDecoder.Decode(""));
            RaisePropertyChanged(StringDecoder.Decode("+oxmLg=="));
            RaisePropertyChanged(StringDecoder.Decode("4YZt"));
            RaisePropertyChanged(StringDecoder.Decode("45BEOxO7peQ="));
            RaisePropertyChanged(nameof(PairedComment));
            RaisePropertyChanged(nameof(TallyComment));
            RaisePropertyChanged(nameof(VerifyCommand));
            RaisePropertyChanged(nameof(UnpairCommand));
            RaisePropertyChanged("StatusColor");
            
            PairCommand.RaiseCanExecuteChanged();
            VerifyCommand.RaiseCanExecuteChanged();
            UnpairCommand.RaiseCanExecuteChanged();
        }

        private RelayCommand pairCommand;

        public RelayCommand PairCommand
        {
            get => pairCommand;
            set => pairCommand = value;
        }

        private RelayCommand verifyCommand;

        public RelayCommand VerifyCommand
        {
            get => verifyCommand;

            set => verifyCommand = value;
        }

        private RelayCommand unpairCommand;

        public RelayCommand UnpairCommand
        {
            get => unpairCommand;

            set => unpairCommand = value;
        }

        /// <summary>
        /// The setters raise pairing notifications only when a value actually changes. The save
        /// keeps the cleared credentials stored.
        /// </summary>
        public void ClearCredentials()
        {
            AppleTvUniqueIdentifier = string.Empty;
            AppleTvPublicKey = string.Empty;
            AppState.Current.Save();
        }

        private NotificationViewModel progress;

        private long lastPairTime;

        /// <summary>
        /// The pair action is throttled by whole Unix seconds. lastPairTime starts at 0, so the
        /// first click always passes. With a last pair at 100, a click at 102 is ignored because
        /// 102 &lt; 102 is false, and a click at 103 starts a session. The save runs even when the
        /// click is ignored.
        /// </summary>
        private void OnPair(object parameter)
        {
            if (lastPairTime + 2 < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            {
                lastPairTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                StartSession(PairingAction.Pair);
            }

            AppState.Current.Save();
        }

        /// <summary>
        /// Pairing needs no session in progress, no stored credentials and a known endpoint.
        /// CanVerify asks for the same things, except that the device must already be paired.
        /// </summary>
        private bool CanPair(object parameter) => !isBusy && !IsPaired && IpAddress != null && Port > 0;

        private void OnVerify(object parameter) => StartSession(PairingAction.Verify);

        private bool CanVerify(object parameter) => !isBusy && IsPaired && IpAddress != null && Port > 0;

        private void OnUnpair(object parameter)
        {
            // Credentials are cleared only if the user picks Yes in the warning dialog. The
            // success toast then adds the device name to a decoded text.
            if (MessageBox.Show(StringDecoder.Decode(""), StringDecoder.Decode("+IZ5NQys4NDLimYzFK7gycSFew=="),
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                ClearCredentials();
                AppState.Current.Save();
                ToastNotifier.ShowSuccess(StringDecoder.Decode("+IZ5NQyspKDagn0oE6enoMONcjUIpKH0w4x6ehymsqA=") + Name, null);
            }
        }

        private bool CanUnpair(object parameter) => IsPaired;

        private TcpClient client;
        private bool isBusy;

        private CLinkPacket framer;
        private CLinkPair pairingSession;
        private CLinkVerify verifySession;

        /// <summary>
        /// CanPair and CanVerify both read isBusy, so their CanExecute is raised again each time it
        /// changes. Unpair does not depend on it.
        /// </summary>
        private void SetBusy(bool busy)
        {
            isBusy = busy;
            PairCommand.RaiseCanExecuteChanged();
            VerifyCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Setting client to null also makes any pending OnReceive callback for the old socket
        /// return at its first check.
        /// </summary>
        private void CloseClient()
        {
            if (client != null)
            {
                client.Close();
                client.Dispose();
                client = null;
            }
        }

        /// <summary>
        /// The method is async void, so its exceptions are caught inside it. Busy is cleared in
        /// finally once the connect-and-send stage ends, whether it succeeded or failed. The
        /// handshake then goes on in the receive callbacks with the busy flag already cleared.
        /// </summary>
        private async void StartSession(PairingAction action)
        {
            CloseClient();
            DismissProgress();
            SetBusy(true);

            // Picks a decoded action label for the busy toast, and its lower-case form is used in
            // the toast's detail text.
            string actionName = action == PairingAction.Pair ? StringDecoder.Decode("+oJ9KBOnp6DdimAy") : StringDecoder.Decode("/IZmMxywqe7N");

            progress = ToastNotifier.ShowBusy($"{actionName}{StringDecoder.Decode("ig==")}{Name}{StringDecoder.Decode("SGOy")}", null,
                $"{Name}{StringDecoder.Decode("")}{actionName.ToLowerInvariant()}{StringDecoder.Decode("iopgdA==")}");

            TcpClient tcpClient = null;

            try
            {
                try
                {
                    // The framer and the first message are made before connecting, so a failure to
                    // build the message reaches the general catch below, which offers no retry.
                    framer = new CLinkPacket { MessageHandler = OnMessage };
                    byte[] message = BuildFirstMessage(action);

                    tcpClient = new TcpClient();
                    // The token cancels ConnectAsync after three seconds, which throws
                    // OperationCanceledException. The first catch handles that together with
                    // socket errors.
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                    await tcpClient.ConnectAsync(new IPEndPoint(IpAddress, Port), cts.Token);
                    // client is assigned before BeginReceive, because OnReceive ignores any
                    // callback whose AsyncState is not the current client. The read is posted
                    // before the message is sent, so it is already waiting when the device
                    // replies.
                    client = tcpClient;
                    client.Client.BeginReceive(receiveBuffer, 0, 2000, SocketFlags.None, OnReceive, client);
                    client.Client.Send(message);
                }
                catch (Exception e) when (e is SocketException or OperationCanceledException)
                {
                    tcpClient?.Dispose();
                    client = null;
                    Logger.Error(e, StringDecoder.Decode(""), Name, IpAddressString, Port);
                    // Connection failures log the name, address and port, and the error toast gets
                    // a Retry action that runs the same action again.
                    ShowError($"{StringDecoder.Decode("6YxhNh7pru/ew2Y/G6qooA==")}{Name}{StringDecoder.Decode("ioJgeg==")}{IpAddressString}{StringDecoder.Decode("hMNdLlqkofmKi3UsH+mk8sWTZD8e6a/mzMNgMh/pruXelHsoEemv8oqOeywfreD0xcNDM1ePqa4=")}", StringDecoder.Decode("+IZgKAM="), () => StartSession(action));
                }
                catch (Exception e)
                {
                    tcpClient?.Dispose();
                    client = null;
                    Logger.Error(e, StringDecoder.Decode(""), Name);
                    ShowError($"{StringDecoder.Decode("")}{Name}{StringDecoder.Decode("kMM=")}{e.Message}", null, null);
                }
            }
            finally
            {
                SetBusy(false);
            }
        }

        private byte[] BuildFirstMessage(PairingAction action)
        {
            // Only one session object is kept at a time. The other is set to null, so OnMessage
            // rejects frames that belong to the other handshake.
            if (action == PairingAction.Pair)
            {
                verifySession = null;
                pairingSession = new CLinkPair(AppState.Current.Manifest);
                return pairingSession.BuildNextMessage();
            }

            pairingSession = null;
            // Verification converts the string key material from the app manifest and the stored
            // device public key to bytes, and passes them with the client GUID and the stored
            // device identifier.
            verifySession = new CLinkVerify(AppState.Current.Manifest.Client.Guid, Zenvatix.Utility.ByteUtils.StringToByteArray(AppState.Current.Manifest.Client.PrivateKey), AppleTvUniqueIdentifier,
                Zenvatix.Utility.ByteUtils.StringToByteArray(AppleTvPublicKey));
            return verifySession.BuildNextMessage();
        }

        private void SendPairMessage()
        {
            // If the connection was closed in the meantime, client is null and nothing is sent,
            // although the session still builds its next message.
            client?.Client.Send(pairingSession.BuildNextMessage());
        }

        private void SendVerifyMessage()
        {
            client?.Client.Send(verifySession.BuildNextMessage());
        }

        /// <summary>
        /// Runs on a socket callback thread, not on the UI thread. Each call ends one read, passes
        /// the data on, and then posts the next read while the connection stays open.
        /// </summary>
        private void OnReceive(IAsyncResult result)
        {
            // a read of a session closed since (a new one may have started) ends here
            if (client?.Client == null || result.AsyncState != client)
            {
                return;
            }

            int count = 0;

            try
            {
                count = client.Client.EndReceive(result);

                // A count of 0 means the device closed the connection. The error is shown only
                // while a progress toast is still open, so a close after a finished handshake,
                // where progress is already null, stays silent.
                if (count == 0)
                {
                    CloseClient();
                    if (progress != null)
                    {
                        Logger.Error(StringDecoder.Decode(""), Name);
                        ShowError(
                            Name + StringDecoder.Decode("ioB4NQmspKDei3F6Gaau7s+AYDMVp+Diz4V7KB/ppunEimcyE6enroqzeD8buqWg3pFtehuuoenEzQ=="),
                            null, null);
                    }
                }
                else
                {
                    // The framer finds whole frames in these bytes and hands each one to OnMessage
                    // through its MessageHandler.
                    framer.ConsumePacketData(receiveBuffer, count);
                }
            }
            catch (KeyNotFoundException e)
            {
                // Key lookup failures are reported with one of two decoded messages, depending on
                // the exception text. The client is not closed here, so the finally block posts
                // another read.
                if (e.Message.Contains(StringDecoder.Decode("")))
                {
                    Logger.Error(e, StringDecoder.Decode(""));
                    ShowError(StringDecoder.Decode(""), null, null);
                }
                else
                {
                    Logger.Error(e, StringDecoder.Decode(""));
                    ShowError(StringDecoder.Decode("") + e.Message, null, null);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, StringDecoder.Decode(""));
                ShowError(StringDecoder.Decode("") + e.Message, null, null);
                // After any other error the client is closed, so the finally block does not post
                // another read.
                CloseClient();
            }
            finally
            {
                try
                {
                    // OnMessage may have closed the client, for example after success, and then no
                    // new read is posted. Errors while posting the read are logged and the
                    // connection is closed.
                    if (client != null && client.Connected)
                    {
                        client.Client.BeginReceive(receiveBuffer, 0, 2000, SocketFlags.None, OnReceive, client);
                    }
                }
                catch (Exception e) when (e is ObjectDisposedException or SocketException)
                {
                    Logger.Error(e, StringDecoder.Decode("6YxhNh7pru/ew2Y/Cbyt5YqRcTkfoLbpxIQ0PAimraDrk2Q2H+mU1oqYVSoKpaXU3K11Nx+0"), Name);
                    CloseClient();
                }
            }
        }

        private void ShowError(string message, string actionText, Action action)
        {
            // When a busy toast is open it becomes the error toast and the reference is dropped,
            // so later results open new toasts instead of updating a finished one.
            if (progress != null)
            {
                ToastNotifier.UpdateError(progress, message, actionText, action);
                progress = null;
            }
            else
            {
                ToastNotifier.ShowError(message, null, actionText, action);
            }
        }

        /// <summary>
        /// Pairing failures always close the connection and offer a Retry that starts a new pair
        /// session. The device's TLV error codes map to decoded messages, and any other code adds
        /// the status value to a generic text.
        /// </summary>
        private void OnPairingFailed(CLinkPair.TlvResult status)
        {
            CloseClient();
            Logger.Error(StringDecoder.Decode(""), Name, status);
            string text = status switch
            {
                CLinkPair.TlvResult.Authentication => Name + StringDecoder.Decode(""),
                CLinkPair.TlvResult.MaxTries => Name + StringDecoder.Decode(""),
                CLinkPair.TlvResult.Backoff => Name + StringDecoder.Decode(""),
                CLinkPair.TlvResult.MaxPeers => Name + StringDecoder.Decode(""),
                CLinkPair.TlvResult.Busy => Name + StringDecoder.Decode(""),
                CLinkPair.TlvResult.Unavailable => Name + StringDecoder.Decode(""),
                _ => $"{Name}{StringDecoder.Decode("")}{status}"
            };
            ShowError(text, StringDecoder.Decode("+IZgKAM="), RetryPair);
        }

        private void DismissProgress()
        {
            if (progress == null)
            {
                return;
            }

            ToastNotifier.Dismiss(progress);

            progress = null;
        }

        /// <summary>
        /// The message and icon collect the outcome of this frame. An empty message means nothing
        /// is shown, which is the case while the handshake is still in progress or after the
        /// passcode dialog is cancelled. The Information icon marks success, and any other result
        /// is treated as an error.
        /// </summary>
        private void OnMessage(byte[] frame)
        {
            string message = string.Empty;
            MessageBoxImage icon = MessageBoxImage.Error;

            CLinkPacket.FrameType type = CLinkPacket.GetFrameType(frame);

            switch (type)
            {
                case CLinkPacket.FrameType.PS_Next:
                    if (pairingSession == null)
                    {
                        Logger.Error(StringDecoder.Decode(""), Name);
                        ShowError(StringDecoder.Decode("") + Name + StringDecoder.Decode("hMNENh+os+WKl2YjWqin4cONOg=="),
                            null, null);
                        return;
                    }

                    pairingSession.ProcessMessage(CLinkPacket.GetPayload(frame));

                    // Any result other than Success stops the handshake before the pairing state
                    // is checked.
                    if (pairingSession.LastResult != CLinkPair.TlvResult.Success)
                    {
                        OnPairingFailed(pairingSession.LastResult);
                    }
                    else switch (pairingSession.PairingState)
                    {
                        case CLinkPair.PairState.M3:

                            // The dialog runs on the UI thread through Dispatcher.Invoke. This
                            // callback thread blocks until the dialog closes, so no further reads
                            // are posted meanwhile. The passcode is read from the dialog only when
                            // ShowDialog returns true, and a null or false result closes the
                            // connection and dismisses the toast.
                            bool? confirmed = false;
                            string passcode = StringDecoder.Decode("mtMkag==");
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                PasscodeWindow dialog = new PasscodeWindow
                                {
                                    Owner = Application.Current.MainWindow
                                };
                                confirmed = dialog.ShowDialog();
                                passcode = confirmed == true
                                    ? ((PasscodeViewModel)dialog.DataContext).Passcode
                                    : passcode;
                            });

                            if (confirmed == true)
                            {
                                pairingSession.Pin = passcode;
                                SendPairMessage();
                            }
                            else
                            {
                                CloseClient();
                                DismissProgress();
                            }

                            break;
                        case CLinkPair.PairState.M5:
                            SendPairMessage();
                            break;
                        case CLinkPair.PairState.Success:
                            // The setters for the received identifier and public key update
                            // IsPaired and the pairing texts, and the save stores them.
                            AppleTvUniqueIdentifier = pairingSession.DeviceId;
                            AppleTvPublicKey = pairingSession.RemotePublicKey;
                            message = StringDecoder.Decode("");
                            icon = MessageBoxImage.Information;
                            AppState.Current.Save();
                            CloseClient();
                            break;
                        default:
                            // An unexpected pairing state discards any stored credentials and
                            // reports the state by name.
                            ClearCredentials();
                            message = StringDecoder.Decode("") + pairingSession.PairingState;
                            break;
                    }

                    break;
                case CLinkPacket.FrameType.PV_Next:
                    if (verifySession == null)
                    {
                        Logger.Error(StringDecoder.Decode(""), Name);
                        ShowError(StringDecoder.Decode("") + Name + StringDecoder.Decode("hMNENh+os+WKl2YjWqin4cONOg=="),
                            null, null);
                        return;
                    }

                    verifySession.ProcessMessage(CLinkPacket.GetPayload(frame));

                    // Unlike pairing, verification is judged only by the session state after
                    // processing, and LastResult is not checked. Every state except M3 closes the
                    // connection.
                    switch (verifySession.VerifyingState)
                    {
                        case CLinkVerify.VerifyState.M3:
                            SendVerifyMessage();
                            break;
                        case CLinkVerify.VerifyState.Success:
                            message = StringDecoder.Decode("");
                            icon = MessageBoxImage.Information;
                            AppState.Current.Save();
                            CloseClient();
                            break;
                        case CLinkVerify.VerifyState.BadIdentifier:
                            message = StringDecoder.Decode("");
                            CloseClient();
                            break;
                        default:
                            message = StringDecoder.Decode("") + verifySession.VerifyingState;
                            CloseClient();
                            break;
                    }

                    break;
                default:
                    // Unknown frame types are reported, but the connection stays open.
                    message = StringDecoder.Decode("") + CLinkPacket.GetFrameType(frame);
                    break;
            }

            if (!string.IsNullOrEmpty(message))
            {
                if (icon == MessageBoxImage.Error)
                {
                    Logger.Error(StringDecoder.Decode(""), message);
                    ShowError(message, null, null);
                }
                else
                {
                    // A success result turns the open busy toast into a success toast, or opens a
                    // new one if none is open.
                    if (progress != null)
                    {
                        ToastNotifier.UpdateSuccess(progress, message, null);
                        progress = null;
                    }
                    else
                    {
                        ToastNotifier.ShowSuccess(message, null);
                    }
                }
            }
        }

        private enum PairingAction { Pair, Verify }

        /// <summary>
        /// Used as the Retry action for pairing failures, and it always starts a new pair session
        /// whatever action came before.
        /// </summary>
        private void RetryPair()
        {
            StartSession(PairingAction.Pair);
        }
    }
}
