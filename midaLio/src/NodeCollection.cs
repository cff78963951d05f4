/*
 * An ordered list of DisplayNode children that is itself a DisplayNode, so collections can nest.
 * ToIndentedString writes one entry per child with a running index and recurses into nested
 * collections and ConfigNode children. Equals compares the counts, then each pair of children in
 * order through the child's own Equals.
 */
using System.Collections;
using System.Text;

internal sealed class NodeCollection : DisplayNode, IEnumerable<DisplayNode> {
  protected List<DisplayNode> nodes = new();

  public NodeCollection() {}

  public int NodeCount() => nodes.Count;

  public DisplayNode this[int index] {
    get => nodes[index];
    set => nodes[index] = value;
  }

  public void Add(DisplayNode node) => nodes.Add(node);

  public IEnumerator<DisplayNode> GetEnumerator() => new ListEnumerator(nodes);

  IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

  public override string ToString() =>
    StringDecoder.Decode("oA==");

  public override string ToIndentedString(int indent) {
    var builder = new StringBuilder();
    var index = 0;
    // The index advances in both branches, so children are numbered 0, 1, 2 and so on, whatever
    // their kind.
    foreach (var node in nodes) {
      // Nested children get a header line followed by their own rendering; every other child gets
      // one line that includes its ToString text.
      if (node is NodeCollection || node is ConfigNode) {
        builder.AppendFormat(
          StringDecoder.Decode("Tt3birHbrsDX0Nz76+v8yMw1Um7fyHWLz/HY2q9Ckg=="),
          new string(' ', indent),
          index++,
          node.GetType().Name);
        // Indent grows by two spaces per level, so a node two levels down is rendered with four.
        builder.Append(node.ToIndentedString(indent + 2));
      } else {
        builder.AppendFormat(
          StringDecoder.Decode("0dNpeiGy8bry0yYnJ+m7stfDKWRa7ruz18Qe"),
          new string(' ', indent),
          index++,
          node.GetType().Name,
          node.ToString());
      }
    }
    return builder.ToString();
  }

  public override bool Equals(DisplayNode other) {
    if (other is not NodeCollection collection || collection.NodeCount() != this.NodeCount()) {
      return false;
    }
    for (var i = 0; i < this.NodeCount(); i++) {
      // The comparison is order-sensitive: the same nodes in a different order are unequal.
      if (!nodes[i].Equals(collection[i])) {
        return false;
      }
    }
    return true;
  }
}
