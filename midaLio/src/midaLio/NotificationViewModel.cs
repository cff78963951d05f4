using System.Windows.Input;

namespace midaLio
{
    /// <summary>
    /// One notification that ToastNotifier shows on the Matter page: a message, its severity, a busy
    /// state while the work runs, and an optional action (such as retrying a failed commissioning).
    /// </summary>
    public sealed class NotificationViewModel : ObservableBase
    {
        private string title;
        private string message;
        private MessageSeverity severity;
        private bool isBusy;
        private bool isClosing;
        private string actionText;
        private ICommand actionCommand;

        public string Title { get => title; set { title = value; OnPropertyChanged(nameof(Title)); } }

        public string Message { get => message; set { message = value; OnPropertyChanged(nameof(Message)); } }

        public MessageSeverity Severity { get => severity; set { severity = value; OnPropertyChanged(nameof(Severity)); } }

        public bool IsBusy { get => isBusy; set { isBusy = value; OnPropertyChanged(nameof(IsBusy)); } }

        public bool IsClosing { get => isClosing; set { isClosing = value; OnPropertyChanged(nameof(IsClosing)); } }

        public string ActionText { get => actionText; set { actionText = value; OnPropertyChanged(nameof(ActionText)); } }

        public ICommand ActionCommand { get => actionCommand; set { actionCommand = value; OnPropertyChanged(nameof(ActionCommand)); } }
    }
}
