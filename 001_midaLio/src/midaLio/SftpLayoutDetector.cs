using Renci.SshNet;
using Renci.SshNet.Common;

namespace midaLio
{
	internal static class SftpLayoutDetector
	{
		internal static bool PathExists(SftpClient client, string path)
		{
			bool flag;
			try
			{
				flag = client.Exists(path);
			}
			catch (SshException)
			{
				flag = false;
			}
			return flag;
		}

		internal static ControllerType DetectLayout(SftpClient client)
		{
			if (SftpLayoutDetector.PathExists(client, StringCipher.Decode("")))
			{
				return ControllerType.Vc4;
			}
			if (SftpLayoutDetector.PathExists(client, StringCipher.Decode("")))
			{
				return ControllerType.CrestronHome;
			}
			return ControllerType.Custom;
		}
	}
}
