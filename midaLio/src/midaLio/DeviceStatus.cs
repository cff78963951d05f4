namespace midaLio
{
	public enum DeviceStatus
	{
		Queued,
		Searching,
		Commissioning,
		Commissioned,
		Failed,
		NotRecognised,
		NotMatter,


	}

	public interface IDeviceStatusListener 
	{
		void OnStatusChanged(DeviceStatus status, string name, string message);


	}
}
