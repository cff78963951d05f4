/*
 * Session kinds numbered 0 to 3 by position; the default is Pase.
 */
using Zenvatix.Matter.Core.Utilities;

namespace Zenvatix.Matter.Core.Pase.Connection.Session;
public enum SessionType
{
    Pase,
    Case,
    Group,
    Unsecured
}
