/*
 * Classifies the controller behind an SFTP client by probing two paths in a fixed order. The first
 * path found returns the first specific ControllerType, the second path returns the other, and
 * finding neither returns Custom.
 */
using Renci.SshNet;
using Renci.SshNet.Common;

namespace midaLio
{
	internal static class SftpLayoutDetector
	{
		internal static bool PathExists(SftpClient client, string path)
		{
			bool exists;
			try
			{
				// An SshException during the probe counts as the path being absent. Other
				// exceptions still propagate to the caller.
				exists = client.Exists(path);
			}
			catch (SshException)
			{
				exists = false;
			}
			return exists;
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
