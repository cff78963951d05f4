/*
 * Carries a command, its message and the target controller's address details as a bindable object.
 * Message, Command and MacAddr raise a change notification on every assignment, even when the
 * value is unchanged. IpAddr, ProcType and OrderNumber are plain fields with no notification, so
 * bound views do not refresh when those three change.
 */
namespace midaLio
{
    public sealed class DeviceCommand : ObservableBase
    {
        private string _message;
        private string _command;
        private string _macAddr;
        private string _ipAddr;
        private string _orderNumber;
        /// <summary>
        /// ProcType stays ControllerType.Unselected until it is assigned.
        /// </summary>
        private ControllerType _procType = ControllerType.Unselected;

        public string Message
        {
            get => _message;
            set
            {
                _message = value;
                RaisePropertyChanged(StringDecoder.Decode("54ZnKRuupQ=="));
            }
        }

        public string Command
        {
            get => _command;
            set
            {
                _command = value;
                RaisePropertyChanged(StringDecoder.Decode("6Yx5NxunpA=="));
            }
        }

        public string MacAddr
        {
            get => _macAddr;
            set
            {
                _macAddr = value;
                RaisePropertyChanged(StringDecoder.Decode(""));
            }
        }

        public string IpAddr
        {
            get => _ipAddr;
            set => _ipAddr = value;
        }

        public ControllerType ProcType
        {
            get => _procType;
            set => _procType = value;
        }

        public string OrderNumber
        {
            get => _orderNumber;
            set => _orderNumber = value;
        }
    }
}
