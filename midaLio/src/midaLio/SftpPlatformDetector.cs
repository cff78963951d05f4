/*
 * Identifies a controller's platform over an open SFTP connection by checking two decoded marker
 * paths in a fixed order: the first path found gives Vc4, the second gives the next ControllerType
 * checked, and neither gives Custom.
 */
using Renci.SshNet;
using Renci.SshNet.Common;

namespace midaLio
{
    internal static class SftpPlatformDetector
    {
        /// <summary>
        /// An SshException counts as a missing file, so connection problems also end in Custom.
        /// </summary>
        internal static bool FileExists(SftpClient client, string path)
        {
            try
            {
                return client.Exists(path);
            }
            catch (SshException)
            {
                return false;
            }
        }

        internal static ControllerType DetectPlatform(SftpClient client)
        {
            if (FileExists(client, StringDecoder.Decode("")))
            {
                return ControllerType.Vc4;
            }

            if (FileExists(client, StringDecoder.Decode("")))
            {
                return ControllerType.CrestronHome;
            }

            return ControllerType.Custom;
        }
    }
}
