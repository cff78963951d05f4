using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Threading;
using Serilog;
using Zenvatix.Apps.ZenvatixCommissioningTool.Models.Licensing;
using Zenvatix.Apps.ZenvatixCommissioningTool.Models.Storage;
using Zenvatix.Apps.ZenvatixCommissioningTool.Views;
using Zenvatix.Protocol.CompanionLink;
using Zenvatix.Utility;

namespace Zenvatix.Apps.ZenvatixCommissioningTool.ViewModels
{
    public class AppleTvViewModel : ObservableBase
    {
        private static readonly ILogger Log = Serilog.Log.ForContext("Section", "AppleTV");

        #region Properties from configuration

        private string _name;

        /// <summary>
        /// The name of the Apple TV (as set on the device). This should not be blank!
        /// </summary>
        public string Name
        {
            get { return _name; }
            set
            {
                if (_name != value)
                {
                    _name = value;
                    RaisePropertyChanged("Name");
                    RaisePropertyChanged("IsKeyValid");
                    // The address and port were resolved for the previous name, so they are
                    // cleared and must be rediscovered.
                    _ipAddress = null;
                    _port = 0;
                    RaisePropertyChanged("IpAddressString");
                    RaisePropertyChanged("Port");
                    PairCommand.RaiseCanExecuteChanged();
                    VerifyCommand.RaiseCanExecuteChanged();

                    // DO NOT save configs just because text has changed, otherwise we get garbage
                }
            }
        }

        public string IpAddressString => _ipAddress?.ToString() ?? "Unknown";

        private IPAddress _ipAddress;
        /// <summary>
        /// The IP Address of the Apple TV, as set by mDNS. Blank if not available on network.
        /// </summary>
        public IPAddress IpAddress
        {
            get { return _ipAddress; }
            set
            {
                if (_ipAddress != value)
                {
                    _ipAddress = value;
                    RaisePropertyChanged("IpAddress");
                    RaisePropertyChanged("IpAddressString");
                    PairCommand.RaiseCanExecuteChanged();
                }
            }
        }

        private ushort _port;

        /// <summary>
        /// The port that mDNS says the Apple TV is on.
        /// </summary>
        public ushort Port
        {
            get { return _port; }
            set
            {
                if (_port != value)
                {
                    _port = value;
                    RaisePropertyChanged("Port");
                    PairCommand.RaiseCanExecuteChanged();
                }
            }
        }

        private string _key;
        /// <summary>
        /// An offline licence key - the valid key is issued by the supplier, based
        /// on the name of the Apple TV.
        /// </summary>
        public string Key
        {
            get { return _key; }
            set
            {
                if (_key != value)
                {
                    _key = value;
                    // Changing the key refreshes the whole wizard, because the key decides between
                    // the cloud and offline licence paths.
                    AtvWizardAccessor.ViewModel.RefreshAtvInfo();
                }
            }
        }

        private string _id;
        /// <summary>
        /// This is related to the Cloud Licencing.
        /// </summary>
        public string Id
        {
            get { return _id; }
            set
            {
                if (_id != value)
                {
                    _id = value;
                }
            }
        }

        #endregion

        #region Pairing properties

        // These properties all come from pairing
        public string AppleTvUniqueIdentifier { get; set; }
        public string AppleTvPublicKey { get; set; }
        /// <summary>
        /// Both values come from a completed pairing. ClearPairing sets them to empty strings,
        /// which counts as not paired.
        /// </summary>
        public bool IsPaired => !string.IsNullOrEmpty(AppleTvUniqueIdentifier) && !string.IsNullOrEmpty(AppleTvPublicKey);

        #endregion

        #region Licencing properties

        private bool _isLicenced;
        public bool IsLicenced
        {
            get { return _isLicenced; }
            set { _isLicenced = value; }
        }

        // If the key field is not set, we should be cloud licenced
        public bool IsCloudLicenced => string.IsNullOrWhiteSpace(Key);
        
        private int _pairCount;
        public int PairIndex
        {
            get { return _pairCount; }
            set
            {
                // The tally, comment and status all depend on this index, so the UI is told about
                // each of them.
                _pairCount = value;
                RaisePropertyChanged("LicenceTally");
                RaisePropertyChanged("TallyComment");
                RaisePropertyChanged("LicenceStatus");
            }
        }

        private int _cloudLicenceIndex;
        public int CloudLicenceIndex
        {
            get { return _cloudLicenceIndex; }
            set
            {
                _cloudLicenceIndex = value;
                RaisePropertyChanged("LicenceTally");
                RaisePropertyChanged("TallyComment");
                RaisePropertyChanged("LicenceStatus");
            }
        }

        private int _licenceCount;
        public int LicenceCount
        {
            get { return _licenceCount; }
            set
            {
                // LicenceStatus is not raised here. It is read again on the next RefreshInfo.
                _licenceCount = value;
                RaisePropertyChanged("LicenceTally");
                RaisePropertyChanged("TallyComment");
            }
        }

        /// <summary>
        /// Shown as index over count, for example 3/5.
        /// </summary>
        public string LicenceTally => $"{PairIndex}/{LicenceCount}";

        /// <summary>
        /// Based on index and licence count
        /// </summary>
        public bool IsKeyValid => (PairIndex <= LicenceCount && string.IsNullOrWhiteSpace(Key) && LicenceCount != 0) || OfflineKeyValid;

        /// <summary>
        /// This checks if the offline key is valid.
        /// </summary>
        public bool OfflineKeyValid
        {
            get
            {
                // The offline check needs the key, the name and the processor MAC. If any of them
                // is blank, the key is treated as invalid without running the check.
                if (string.IsNullOrWhiteSpace(Key) || string.IsNullOrWhiteSpace(Name) || string.IsNullOrWhiteSpace(AtvWizardAccessor.ViewModel.ProcMacAddr))
                    return false;

                // The key is checked against the normalised MAC and the box name. Renaming the box
                // makes a previously valid key fail.
                return ProcessorLicence.CheckLicence("CompanionLink", "Apples - Done Differently", SerialConversion.NormaliseMac(AtvWizardAccessor.ViewModel.ProcMacAddr), _name, _key);
            }
        }

        private LicenceState _licenceStatus;
        public LicenceState LicenceStatus
        {
            get
            {
                // A blank key always selects the cloud path, even if an offline key was intended.
                // The offline branch runs only when a key is present.
                if (IsCloudLicenced)
                {
                    if (IsLicenced)
                        return LicenceState.CloudPaired;
                    // While licences are still available to assign, the state is reported as
                    // CloudNotPaired whether or not the box is paired.
                    if (AtvWizardAccessor.ViewModel.LicencesToAssign > 0)
                        return LicenceState.CloudNotPaired;
                    return IsPaired ? LicenceState.UnlicencedPaired : LicenceState.UnlicencedNotPaired;
                }
                if (OfflineKeyValid)
                    return LicenceState.OfflineKeyValid;
                return LicenceState.OfflineKeyInvalid;
            }
            set
            {
                _licenceStatus = value;
                RaisePropertyChanged("LicenceStatus");
            }
        }

        #endregion

        #region Comments

        public string TallyComment
        {
            get
            {
                // Any state without its own case, including the default value, yields an empty
                // comment.
                switch (LicenceStatus)
                {
                    case LicenceState.UnlicencedNotPaired:
                        return
                            "This Apple TV is not cloud licenced. You may still pair the Apple TV, but the driver will only "
                            + "function for a 1-hour trial period until you purchase a licence or input a valid offline key.";
                    case LicenceState.UnlicencedPaired:
                        return
                            "This Apple TV is not cloud licenced. The driver will function for a 1-hour trial period until "
                            + "you purchase a licence or input a valid offline key.";
                    case LicenceState.CloudNotPaired:
                        return "There is still some cloud licence(s) for this Apple TV, but it has not been used. Pair this Apple TV to use it.";
                    case LicenceState.CloudPaired:
                        return "There is a cloud licence being used for this Apple TV.";
                    case LicenceState.OfflineKeyValid:
                        return "This Apple TV is licenced.";
                    case LicenceState.OfflineKeyInvalid:
                        return "The input licence key is invalid for this Apple TV. " +
                               "Please check that the key was input correctly and that the Apple TV name has not changed.";
                    default:
                        return string.Empty;
                }
            }
        }

        public string PairedComment
        {
            get { return IsPaired ? "This Apple TV is now paired." : "This Apple TV is not paired. It will not function until it is paired."; }
        }

        #endregion

        // Update all info based on config settings
        public void RefreshInfo()
        {
            // These will recalculate individual licence indices
            AtvWizardAccessor.ViewModel.CalculateLicenceTally();

            // Just update everything to be sure
            RaisePropertyChanged("Name");
            RaisePropertyChanged("IpAddress");
            RaisePropertyChanged("IpAddressString");
            RaisePropertyChanged("Port");
            RaisePropertyChanged("Key");
            RaisePropertyChanged("IsPaired");
            RaisePropertyChanged("LicenceStatus");
            RaisePropertyChanged("IsKeyValid");

            // Tally details will have been updated
            RaisePropertyChanged("LicenceTally");
            RaisePropertyChanged("TallyComment");
            RaisePropertyChanged("PairedComment");

            PairCommand.RaiseCanExecuteChanged();
            VerifyCommand.RaiseCanExecuteChanged();
            UnpairCommand.RaiseCanExecuteChanged();
        }

        #region Commands

        public RelayCommand PairCommand { get; set; }
        public RelayCommand VerifyCommand { get; set; }
        public RelayCommand UnpairCommand { get; set; }

        public AppleTvViewModel()
        {
            PairCommand = new RelayCommand(OnPair, CanPair);
            VerifyCommand = new RelayCommand(OnVerify, CanVerify);
            UnpairCommand = new RelayCommand(OnUnpair, CanUnpair);
            // Starting with empty strings keeps IsPaired false and the identifiers non-null. This
            // also triggers a wizard refresh, so AtvWizardAccessor.ViewModel must already exist
            // when this view model is created.
            ClearPairing();
        }

        public void ClearPairing()
        {
            AppleTvUniqueIdentifier = string.Empty;
            AppleTvPublicKey = string.Empty;
            AtvWizardAccessor.ViewModel.RefreshAtvInfo();
        }

        private const int PAIR_BUTTON_COOLDOWN_SECONDS = 2;
        private long _lastPairAttempt = 0;
        private void OnPair(object sender)
        {
            // Whole-second Unix time throttles repeated clicks. The comparison is strict, so with
            // a last attempt at 100 a click at 102 is ignored and one at 103 starts pairing.
            // Because _lastPairAttempt starts at 0, the first click always passes. A throttled
            // click still refreshes the wizard info.
            if (_lastPairAttempt+PAIR_BUTTON_COOLDOWN_SECONDS < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            {
                _lastPairAttempt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                PairingStart();
            }
            AtvWizardAccessor.ViewModel.RefreshAtvInfo();
        }

        private bool CanPair(object sender)
        {
            // Pair and Verify are mutually exclusive on IsPaired. Both require an address and a
            // non-zero port.
            return !IsPaired && IpAddress != null && Port > 0;
        }

        private void OnVerify(object sender)
        {
            VerifyingStart();
        }

        private bool CanVerify(object sender)
        {
            return IsPaired && IpAddress != null && Port > 0;
        }

        private void OnUnpair(object sender)
        {
            // Only the locally stored pairing data is removed. The box keeps its own record of the
            // pairing.
            if (MessageBox.Show("This will remove the pairing information from the config file, but will NOT " +
                                "unpair the remote form the Apple TV - please do this via the AppleTV interface.  " +
                                "Do you want to continue?", "Remove Pairing Info",
                                MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                // Clear out pairing info
                ClearPairing();

                // Update UI
                AtvWizardAccessor.ViewModel.RefreshAtvInfo();
            }
        }

        private bool CanUnpair(object sender)
        {
            return IsPaired;
        }

        #endregion

        #region Common network functions

        /// <summary>
        /// Each Apple TV has its own connection and receive buffer. Each Start method closes
        /// whatever session of this Apple TV was open before.
        /// </summary>
        private TcpClient _atvClient;
        private byte[] _atvBuffer = new byte[CLIENT_BUFFER_SIZE];
        private const int CLIENT_BUFFER_SIZE = 2000;

        private void CloseClient()
        {
            if (_atvClient != null)
            {
                _atvClient.Close();
                _atvClient.Dispose();
                _atvClient = null;
            }
        }

        #endregion

        #region Pairing methods

        private CLinkPacket _packet;
        private CLinkPair _pairing;

        private void PairingStart()
        {
            // Closing first discards any session still open from an earlier Pair or Verify
            // attempt.
            CloseClient();

            // A fresh CLinkPair begins the exchange from its first message each time.
            _pairing = new CLinkPair(AtvWizardAccessor.ViewModel.Manifest);
            _packet = new CLinkPacket { MessageHandler = OnCLinkPacket };

            // Connect to Apple TV over network
            var remoteEp = new IPEndPoint(IpAddress, _port);
            _atvClient = new TcpClient();
            if (!TryConnect(remoteEp))
            {
                return;
            }

            // Set up callbacks to receive data
            _atvClient.Client.BeginReceive(_atvBuffer, 0, CLIENT_BUFFER_SIZE, SocketFlags.None, OnDataIn, _atvClient);

            // Begin pairing by starting off pairing procedure
            _atvClient.Client.Send(_pairing.BuildNextMessage());
        }

        /// <summary>
        /// Connect is synchronous and runs on the calling thread. If the box cannot be reached the
        /// attempt ends with a message.
        /// </summary>
        private bool TryConnect(IPEndPoint remoteEp)
        {
            try
            {
                _atvClient.Connect(remoteEp);
                return true;
            }
            catch (SocketException e)
            {
                Log.Error(e, "Could not connect to Apple TV");
                CloseClient();
                MessageBox.Show("Could not connect to the Apple TV:\n" + e.Message, "Apple TV Connection", MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return false;
            }
        }

        private void ContinuePairing()
        {
            _atvClient.Client.Send(_pairing.BuildNextMessage());
        }

        #endregion

        #region Verifying methods

        private CLinkVerify _verifying;

        private void VerifyingStart()
        {
            CloseClient();

            // Verification proves the stored pairing using this client's GUID and private key,
            // together with the identifier and public key saved from pairing.
            _verifying = new CLinkVerify(AtvWizardAccessor.ViewModel.Manifest.Client.GUID,
                                         ByteUtils.StringToByteArray(AtvWizardAccessor.ViewModel.Manifest.Client.PrivateKey),
                                         AppleTvUniqueIdentifier, ByteUtils.StringToByteArray(AppleTvPublicKey));
            _packet = new CLinkPacket { MessageHandler = OnCLinkPacket };

            // Connect to Apple TV over network
            var remoteEp = new IPEndPoint(IpAddress, Port);
            _atvClient = new TcpClient();
            if (!TryConnect(remoteEp))
            {
                return;
            }

            // Set up callbacks to receive data
            _atvClient.Client.BeginReceive(_atvBuffer, 0, CLIENT_BUFFER_SIZE, SocketFlags.None, OnDataIn, _atvClient);

            // Begin pairing by starting off verifying procedure
            _atvClient.Client.Send(_verifying.BuildNextMessage());
        }

        private void ContinueVerifying()
        {
            _atvClient.Client.Send(_verifying.BuildNextMessage());
        }

        #endregion

        #region Common CLink methods

        // An exception was not thrown previously when a socket terminated unexpectedly.
        // Perhaps this time around it will so we can dip in and nullify the pointer that was previously causing
        // the crash on subsequent attempts.
        private void OnDataIn(IAsyncResult ar)
        {
            // This callback runs on a thread-pool thread. CloseClient may already have closed the
            // client and set it to null, and a new session may since have replaced it.
            // Returning here stops work on a session that has been cleared or replaced.
            if (_atvClient?.Client == null || ar.AsyncState != _atvClient)
            {
                return; // If we've been cleared, stop trying to process data
            }

            int dataLen = 0;
            try
            {
                // Complete the read operation (even if buffer was full)
                dataLen = _atvClient.Client.EndReceive(ar);

                // Check if the connection has been closed
                if (dataLen == 0)
                {
                    // Zero bytes means the remote side closed the connection. Closing sets the
                    // client to null, so the finally block does not start another read.
                    CloseClient();
                }
                else // Deal with what we received
                {
                    // The shared buffer is reused on every read, so only the first dataLen bytes
                    // belong to this read.
                    _packet.ConsumePacketData(_atvBuffer, dataLen);
                }
            }
            catch (KeyNotFoundException knfe)
            {
                // "The given key '_pd' was not present in the dictionary."
                // This can happen if AirPlay isn't enabled on the ATV

                if (knfe.Message.Contains("The given key '_pd'"))
                {
                    Log.Error(knfe, "Could not pair Apple TV - AirPlay may not be enabled");

                    // Message boxes must be shown on the UI thread. Invoke blocks this receive
                    // thread until the box is dismissed, so no new read starts in the meantime.
                    // This branch does not close the client, so reading resumes afterwards while
                    // the client is still connected.
                    Application.Current.Dispatcher.Invoke(delegate
                    {
                        MessageBox.Show("Could not pair Apple TV:\nPlease ensure airplay is enabled without password " +
                                        "protection on your Apple TV.", "Apple TV Connection", MessageBoxButton.OK,
                            MessageBoxImage.Error);
                    });
                }
                else
                {
                    Log.Error(knfe, "ATV socket issue");

                    Application.Current.Dispatcher.Invoke(delegate
                    {
                        MessageBox.Show("The ATV socket had an issue:\n" + knfe.Message, "Apple TV Connection", MessageBoxButton.OK,
                            MessageBoxImage.Error);
                    });
                }
            }
            catch (Exception e)
            {
                // Any other failure closes the session. Reading resumes only while the client is
                // connected, so this callback chain ends here.
                Log.Error(e, "ATV socket issue");

                Application.Current.Dispatcher.Invoke(delegate
                {
                    MessageBox.Show("The ATV socket had an issue:\n" + e.Message, "Apple TV Connection", MessageBoxButton.OK,
                        MessageBoxImage.Error);
                });

                CloseClient();
            }
            finally
            {
                // Only continue when everything is setup for the next async read
                if (_atvClient is { Connected: true })
                {
                    // Restart the next async read here, so we can consume all the data in the buffer.
                    // This is not allowed in the CLink library for reasons that aren't clear to me.
                    _atvClient.Client.BeginReceive(_atvBuffer, 0, CLIENT_BUFFER_SIZE, SocketFlags.None, OnDataIn, _atvClient);
                }
            }
        }

        // Handle CLink packets coming from the AppleTV
        private void OnCLinkPacket(byte[] packet)
        {
            var errorMsg = string.Empty;
            var msgIcon = MessageBoxImage.Error;

            switch (CLinkPacket.GetFrameType(packet))
            {
                // Pairing frames are handled only while a CLinkPair exists, which PairingStart
                // creates.
                case CLinkPacket.FrameType.PS_Next: // Pairing
                    if (_pairing == null)
                    {
                        errorMsg = "Pairing message received, but we're not pairing!";
                        break;
                    }

                    // Feed the incoming data into the pairing handler
                    _pairing.ProcessMessage(CLinkPacket.GetPayload(packet));

                    // Errors should result in a restart of the pairing process
                    // (i.e. this is just a problem with wrong PIN, etc)
                    if (_pairing.LastResult != CLinkResult.Ok)
                    {
                        // A failed step, such as a wrong PIN, shows no message and leaves the
                        // connection open. Pressing Pair again starts the whole process over.
                        break;
                    }

                    // Check and see if we have new data
                    switch (_pairing.PairingState)
                    {
                        // Need new PIN before continuing pairing
                        case CLinkPair.PairState.M3:
                            // Both values are written inside the dispatcher call. The PIN is used
                            // only when the dialog returns true, so the "0000" default never
                            // reaches _pairing.
                            bool? result = false;
                            string pin = "0000";

                            // Show dialogue - obviously, this is UI specific
                            Application.Current.Dispatcher.Invoke(delegate
                            {
                                // Get PIN from a modal dialog                      
                                var wizWindow = new PairingCodeEntryView();
                                wizWindow.Owner = Application.Current.MainWindow;
                                result = wizWindow.ShowDialog();
                                pin = result.GetValueOrDefault() ? ((PairingCodeEntryViewModel) wizWindow.DataContext).Passcode : pin;
                            });

                            // User cancelled pairing
                            if (!result.GetValueOrDefault())
                            {
                                // Cancelling ends the session. Stored pairing data is left
                                // untouched.
                                CloseClient();
                                break;
                            }

                            _pairing.Pin = pin;

                            // Continue pairing with next stage
                            ContinuePairing();
                            break;

                        // Need to begin verification of pairing
                        case CLinkPair.PairState.M5:
                            ContinuePairing();
                            break;

                        // Pairing has completed
                        case CLinkPair.PairState.Success:

                            // Get info from LCinkPair and save it down
                            AppleTvUniqueIdentifier = _pairing.DeviceId;
                            // IsPaired becomes true only once both of these values are non-empty.
                            AppleTvPublicKey = _pairing.RemotePublicKey;

                            // Show message box on main UI thread
                            errorMsg = "Pairing Successful!";
                            msgIcon = MessageBoxImage.Information;

                            // The refresh runs before the close so the UI picks up the new pairing
                            // and command states.
                            AtvWizardAccessor.ViewModel.RefreshAtvInfo();
                            CloseClient();
                            break;

                        default:
                            // In any other state, stored pairing data is cleared and no message is
                            // shown.
                            ClearPairing();
                            break;
                    }
                    break;

                // Verify frames are handled only after VerifyingStart has created the handler.
                case CLinkPacket.FrameType.PV_Next: // Verifying
                    if (_verifying == null)
                    {
                        errorMsg = "Verifying message received, but we're not verifying!";
                        break;
                    }

                    _verifying.ProcessMessage(CLinkPacket.GetPayload(packet));

                    switch (_verifying.VerifyingState)
                    {
                        // At M3 the next verify message is sent without any user input.
                        case CLinkVerify.VerifyState.M3:
                            ContinueVerifying();
                            break;

                        // Verification has completed
                        case CLinkVerify.VerifyState.Success:
                            errorMsg = "Verifying Successful!";
                            msgIcon = MessageBoxImage.Information;
                            AtvWizardAccessor.ViewModel.RefreshAtvInfo();
                            // Closing after success means any further data from the box is not
                            // read.
                            CloseClient();
                            break;

                        case CLinkVerify.VerifyState.BadIdentifier:
                            errorMsg = "Verfication error. The Apple TV Identifier doesn't match the paired value.";
                            CloseClient();
                            break;

                        default:
                            errorMsg = "Verifying failed:\n" + _verifying.VerifyingState;
                            CloseClient();
                            break;
                    }
                    break;

                default:
                    errorMsg = "Unhandled CompanionLink Frame Type!\n" +
                               CLinkPacket.GetFrameType(packet);
                    break;
            }

            // An empty message means there is nothing to report. Success messages use the
            // Information icon and are not logged as errors.
            if (!string.IsNullOrEmpty(errorMsg))
            {
                if (msgIcon == MessageBoxImage.Error)
                {
                    Log.Error("Apple TV connection error: {Message}", errorMsg);
                }

                Application.Current.Dispatcher.Invoke(delegate
                {
                    MessageBox.Show(errorMsg, "Apple TV Connection", MessageBoxButton.OK, msgIcon);
                });
            }
        }

        #endregion
    }
}
