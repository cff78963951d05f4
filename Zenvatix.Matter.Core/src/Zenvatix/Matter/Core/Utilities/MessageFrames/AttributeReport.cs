/*
 * Flattens TLV report data into AttributeReport records and can then merge them into one record
 * per attribute path. ReadAll walks the children of the element tagged 1, and ReadStatuses walks a
 * set of status blocks. Both pass each new record to the next as previous, so a path field left
 * out of a later block keeps the endpoint, cluster or attribute of the block before it. Merge then
 * lets a later full value replace an earlier one and folds list-append records into a single
 * TlvArray.
 */
using System.Collections.Generic;
using System.Linq;
using Zenvatix.Matter.Core.Utilities.Serialisation;
using Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;

namespace Zenvatix.Matter.Core.Utilities.MessageFrames;

public class AttributeReport
{
    public ushort EndpointId { get; private set; }

    public uint ClusterId { get; private set; }

    public uint AttributeId { get; private set; }

    /// <summary>
    /// Stays null for status records, which carry Status and ClusterStatus instead.
    /// </summary>
    public ATlvElement Value { get; private set; }

    public uint? DataVersion { get; private set; }

    public bool IsStatus { get; private set; }

    public byte Status { get; private set; }

    public byte? ClusterStatus { get; private set; }

    /// <summary>
    /// Set when the path block holds a TlvNull under tag 5; unlike the path ids, it is not
    /// inherited from the previous record.
    /// </summary>
    public bool IsListAppend { get; private set; }

    public static List<AttributeReport> ReadAll(ATlvContainer reportData)
    {
        List<AttributeReport> list = new List<AttributeReport>();
        // A null input, a missing tag 1, or a tag 1 that is not a container each yield an empty
        // list.
        if (reportData == null || !reportData.TryGetTlvElement(1uL, out var element) || !(element is ATlvContainer aTlvContainer))
        {
            return list;
        }

        AttributeReport attributeReport = null;
        foreach (ATlvElement child in aTlvContainer.Children)
        {
            // A child that is not a container, or that holds neither data nor status, comes back
            // null; it neither joins the list nor becomes previous.
            AttributeReport attributeReport2 = ReadAll(child as ATlvContainer, attributeReport);
            if (attributeReport2 != null)
            {
                list.Add(attributeReport2);
                attributeReport = attributeReport2;
            }
        }

        return list;
    }

    public static List<AttributeReport> Merge(IEnumerable<AttributeReport> reports)
    {
        List<AttributeReport> list = new List<AttributeReport>();
        Dictionary<string, AttributeReport> dictionary = new Dictionary<string, AttributeReport>();
        foreach (AttributeReport report in reports)
        {
            // Endpoint, cluster and attribute id together form the merge key.
            string key = $"{report.EndpointId}:{report.ClusterId}:{report.AttributeId}";
            if (!report.IsListAppend)
            {
                // A full value supersedes any earlier entry for the key. The earlier entry is
                // removed and the new one goes to the end of the list, so list order follows the
                // latest full report.
                if (dictionary.TryGetValue(key, out var value))
                {
                    list.Remove(value);
                }

                dictionary[key] = report;
                list.Add(report);
                continue;
            }

            // Appends go into the array of the current entry for the key. If there is no entry, or
            // its value is not a TlvArray, a fresh record with the same path and an empty array is
            // registered instead. Example: a full report holding array [a] followed by an append
            // of b leaves one entry whose array is [a, b].
            if (!dictionary.TryGetValue(key, out var value2) || !(value2.Value is TlvArray))
            {
                value2 = new AttributeReport
                {
                    EndpointId = report.EndpointId,
                    ClusterId = report.ClusterId,
                    AttributeId = report.AttributeId,
                    DataVersion = report.DataVersion,
                    Value = new TlvArray()
                };
                dictionary[key] = value2;
                list.Add(value2);
            }

            // Members of a TLV array are anonymous, so the appended element is retagged; this
            // changes the Tag on the very element the input report holds.
            report.Value.Tag = new TlvTag(TagControl.Anonymous, 0uL);
            ((TlvArray)value2.Value).Add(report.Value);
            // A null DataVersion on the append keeps the version already stored.
            value2.DataVersion = report.DataVersion ?? value2.DataVersion;
        }

        return list;
    }

    private static AttributeReport ReadAll(ATlvContainer dataIb, AttributeReport previous)
    {
        if (dataIb == null)
        {
            return null;
        }

        // A container under tag 1 is read as attribute data, with tag 1 the path, tag 2 the value
        // and tag 0 the data version. Otherwise a container under tag 0 is read as a status block.
        if (dataIb.TryGetTlvElement(1uL, out var element) && element is ATlvContainer aTlvContainer)
        {
            AttributeReport attributeReport = CreateReport(aTlvContainer.GetTlvElement(1uL) as ATlvContainer, previous);
            attributeReport.Value = aTlvContainer.GetTlvElement(2uL);
            attributeReport.DataVersion = (uint?)(aTlvContainer.GetTlvElement(0uL) as TlvUnsignedInteger)?.Value;
            return attributeReport;
        }

        if (dataIb.TryGetTlvElement(0uL, out var element2) && element2 is ATlvContainer attributeStatusIb)
        {
            return ReadStatus(attributeStatusIb, previous);
        }

        return null;
    }

    public static List<AttributeReport> ReadStatuses(ATlvContainer attributeStatusIbs)
    {
        List<AttributeReport> list = new List<AttributeReport>();
        AttributeReport previous = null;
        // A null argument gives an empty list, and children that are not containers are skipped.
        IEnumerable<ATlvContainer> enumerable = attributeStatusIbs?.Children.OfType<ATlvContainer>() ?? Enumerable.Empty<ATlvContainer>();
        foreach (ATlvContainer attributeStatusIb in enumerable)
        {
            previous = ReadStatus(attributeStatusIb, previous);
            list.Add(previous);
        }

        return list;
    }

    private static AttributeReport ReadStatus(ATlvContainer attributeStatusIb, AttributeReport previous)
    {
        AttributeReport attributeReport = CreateReport(attributeStatusIb.GetTlvElement(0uL) as ATlvContainer, previous);
        ATlvContainer aTlvContainer = attributeStatusIb.GetTlvElement(1uL) as ATlvContainer;
        attributeReport.IsStatus = true;
        // Status falls back to 0 when the status container is missing or its tag 0 is not a
        // TlvUnsignedInteger; ClusterStatus stays null under the same conditions for tag 1.
        attributeReport.Status = ((aTlvContainer?.GetTlvElement(0uL) as TlvUnsignedInteger) == null) ? ((byte)0) : ((byte)(aTlvContainer?.GetTlvElement(0uL) as TlvUnsignedInteger).Value);
        attributeReport.ClusterStatus = (byte?)((aTlvContainer?.GetTlvElement(1uL) as TlvUnsignedInteger)?.Value);
        return attributeReport;
    }

    private static AttributeReport CreateReport(ATlvContainer attributeIb, AttributeReport previous)
    {
        // Path fields start as copies of previous, or as zero when there is none. Only tags 2, 3
        // and 4 holding unsigned integers overwrite them, so a null path block copies the previous
        // path unchanged, with IsListAppend left false.
        AttributeReport attributeReport = new AttributeReport
        {
            EndpointId = previous?.EndpointId ?? 0,
            ClusterId = previous?.ClusterId ?? 0,
            AttributeId = previous?.AttributeId ?? 0
        };
        if (attributeIb == null)
        {
            return attributeReport;
        }

        if (attributeIb.GetTlvElement(2uL) is TlvUnsignedInteger tlvUnsignedInteger)
        {
            attributeReport.EndpointId = (ushort)tlvUnsignedInteger.Value;
        }

        if (attributeIb.GetTlvElement(3uL) is TlvUnsignedInteger tlvUnsignedInteger2)
        {
            attributeReport.ClusterId = (uint)tlvUnsignedInteger2.Value;
        }

        if (attributeIb.GetTlvElement(4uL) is TlvUnsignedInteger tlvUnsignedInteger3)
        {
            attributeReport.AttributeId = (uint)tlvUnsignedInteger3.Value;
        }

        attributeReport.IsListAppend = attributeIb.GetTlvElement(5uL) is TlvNull;
        return attributeReport;
    }
}
