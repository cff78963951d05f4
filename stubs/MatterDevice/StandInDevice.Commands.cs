// Stand-in for a Matter device (see StandInDevice.cs): the Interaction Model commands it answers.
// Each command is a handler in Commands, by cluster and command id.
using Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;

namespace MatterDevice;

public partial class StandInDevice
{
    /// <summary>
    /// Command handlers by (cluster, command): each takes the session and the command's fields and
    /// gives the response command's id and fields, or null when the answer is a success status. A
    /// handler that throws is answered with the FAILURE status.
    /// </summary>
    public Dictionary<(uint Cluster, uint Command), Func<Session, ATlvContainer, (uint Command, ATlvElement[] Fields)?>> Commands { get; } = new();

    // InvokeResponse: one InvokeResponseIB, with the CommandDataIB or the CommandStatusIB.
    private TlvStructure Invoke(Session session, ATlvContainer invokeRequest)
    {
        var commandData = (ATlvContainer)((ATlvContainer)invokeRequest.GetTlvElement(2)).Children[0];
        var path = (ATlvContainer)commandData.GetTlvElement(0);
        ushort endpoint = TlvConverter.ConvertToUshort(path.GetTlvElement(0));
        uint cluster = TlvConverter.ConvertToUint(path.GetTlvElement(1));
        commandData.TryGetTlvElement(1, out ATlvElement fields);
        TlvList Path(uint command) => new TlvList(Tag(0))
        {
            Children = { new TlvUnsignedInteger(endpoint, Tag(0)), new TlvUnsignedInteger(cluster, Tag(1)), new TlvUnsignedInteger(command, Tag(2)) }
        };

        uint commandId = TlvConverter.ConvertToUint(path.GetTlvElement(2));
        TlvStructure Status(ulong code) => new TlvStructure(Tag(1))
        {
            Children = { Path(commandId), new TlvStructure(Tag(1)) { Children = { new TlvUnsignedInteger(code, Tag(0)) } } }
        };

        TlvStructure response;
        try
        {
            if (!Commands.TryGetValue((cluster, commandId), out var handler))
            {
                response = Status(0x81); // UnsupportedCommand
            }
            else if (handler(session, fields as ATlvContainer) is { } answer)
            {
                var data = new TlvStructure(Tag(1));
                data.Children.AddRange(answer.Fields);
                response = new TlvStructure(Tag(0)) { Children = { Path(answer.Command), data } };
            }
            else
            {
                response = Status(0);
            }
        }
        catch (Exception)
        {
            response = Status(0x01); // FAILURE
        }

        return new TlvStructure
        {
            Children =
            {
                new TlvBoolean(false, Tag(0)),
                new TlvArray(Tag(1)) { Children = { new TlvStructure { Children = { response } } } },
                new TlvUnsignedInteger(12, Tag(255))
            }
        };
    }
}
