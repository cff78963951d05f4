namespace midaLio
{
	public sealed class PasscodeViewModel : ObservableBase
	{
		private string passcode;

		public PasscodeViewModel()
		{
		}

		public string Passcode
		{
			get { return this.passcode; }
			set
			{
				if (this.passcode != value)
				{
					this.passcode = value;
					this.OnPropertyChanged(StringCipher.Decode("IT5yECLR6c4="));
				}
			}
		}
	}
}
