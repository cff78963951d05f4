/*
 * Event priority levels numbered 0 to 2; the default is DEBUG.
 */
namespace Zenvatix.Matter.Core.Utilities;

public enum EventPriority
{
    DEBUG,
    INFO,
    CRITICAL
}
