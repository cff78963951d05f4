// INTERIM: placeholder until the commissioning issue writes CommissionedDevice.
namespace Zenvatix.Matter.Core.Commissioning
{
    public class CommissionedDevice { }
}
