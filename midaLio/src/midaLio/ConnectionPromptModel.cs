namespace midaLio
{
    /// <summary>
    /// What the SFTP connection prompt asks for: the processor's address and port, and the user name
    /// and password to log in with. Message and Command are the prompt's text and its button.
    /// </summary>
    public sealed class ConnectionPromptModel : ObservableBase
    {
        private string addr;
        private ushort port = 22;
        private string message;
        private string command;

        public string Addr
        {
            get => addr;
            set { addr = value; RaisePropertyChanged(nameof(Addr)); }
        }

        public ushort Port
        {
            get => port;
            set { port = value; RaisePropertyChanged(nameof(Port)); }
        }

        public string Message
        {
            get => message;
            set { message = value; RaisePropertyChanged(nameof(Message)); }
        }

        public string Command
        {
            get => command;
            set { command = value; RaisePropertyChanged(nameof(Command)); }
        }

        public string Username { get; set; }

        public string Password { get; set; }
    }
}
