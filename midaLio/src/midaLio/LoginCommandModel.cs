/*
 * View model for a login prompt, built on ObservableBase. The constructor fills all four fields
 * through their setters. Only Message and Command raise property-changed notifications, so a view
 * bound to Username or Password does not refresh when code changes them.
 */
namespace midaLio
{
    public sealed class LoginCommandModel : ObservableBase
    {
        private string username;
        private string password;
        private string message;
        private string command;

        public LoginCommandModel()
        {
            // These go through the notifying setters, but nothing can be subscribed yet while the
            // constructor runs.
            this.Message = midaLio.StringDecoder.Decode("+YJtegmmreXei300Heg=");
            this.Command = midaLio.StringDecoder.Decode("/pF1NAmvpfI=");
            this.Username = midaLio.StringDecoder.Decode("");
            // The password starts as an empty string rather than null, so code reading it does not
            // need a null check.
            this.Password = string.Empty;
        }

        public string Username
        {
            get
            {
                return this.username;
            }
            set
            {
                // No notification is raised here, so a change made in code does not show in a
                // bound view.
                this.username = value;
            }
        }

        public string Password
        {
            get
            {
                return this.password;
            }
            set
            {
                this.password = value;
            }
        }

        public string Message
        {
            get
            {
                return this.message;
            }
            set
            {
                this.message = value;
                this.RaisePropertyChanged(midaLio.StringDecoder.Decode("54ZnKRuupQ=="));
            }
        }

        public string Command
        {
            get
            {
                return this.command;
            }
            set
            {
                this.command = value;
                this.RaisePropertyChanged(midaLio.StringDecoder.Decode("6Yx5NxunpA=="));
            }
        }
    }
}
