/*
 * TLV element types and tag forms take their values from their position, so inserting a member
 * renumbers every member after it.
 */
namespace Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;

public enum TlvType
{
    SignedInt,
    UnsignedInt,
    Boolean,
    Float,
    Utf8String,
    OctetString,
    Null,
    Structure,
    Array,
    List,
    EndOfContainer,
    Reserved
}

public enum TagControl
{
    Anonymous,
    ContextSpecific,
    CommonProfile,
    ImplicitProfile,
    FullyQualified
}
