/*
 * Outcome of a device file update; default(DeviceFileResult) is Updated.
 */
namespace Zenvatix.Matter.Core.Fabric;


public enum DeviceFileResult { Updated, NotFound, Failed }
