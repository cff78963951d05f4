namespace midaLio
{
	public abstract class ObservableBase : global::System.ComponentModel.INotifyPropertyChanged
	{
		protected ObservableBase()
		{
		}

		public event global::System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		/// <summary>Raises <see cref="E:PropertyChanged"/> for <paramref name="propertyName"/>.</summary>
		public void OnPropertyChanged(string propertyName)
		{
			this.PropertyChanged?.Invoke(this, new global::System.ComponentModel.PropertyChangedEventArgs(propertyName));
		}

		public void RaisePropertyChanged(string propertyName) => this.OnPropertyChanged(propertyName);
	}
}
