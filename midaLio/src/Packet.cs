/*
 * Carries a kind, a sequence number and a raw payload. ToString starts a new line with kind and
 * sequence in brackets, then appends each payload byte through one format pattern; a null Payload
 * makes it throw.
 */
using System.Text;

internal sealed class Packet {
  public int Kind;
  public int Sequence;
  public byte[] Payload;

  public Packet() {}

  public override string ToString() {
    var stringBuilder = new StringBuilder(string.Format("\r\n[{0}:{1}]", (object)this.Kind, (object)this.Sequence));
    foreach (var value in this.Payload) {
      stringBuilder.Append(string.Format(midaLio.StringDecoder.Decode("itNsIUrzmLLX"), (object)value));
    }
    return stringBuilder.ToString();
  }
}
