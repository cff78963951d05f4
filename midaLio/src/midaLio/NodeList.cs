namespace midaLio {
  internal sealed class NodeList:Node,System.Collections.Generic.IEnumerable<Node>,System.Collections.IEnumerable {
    protected System.Collections.Generic.List<Node> items=new System.Collections.Generic.List<Node>();
    public NodeList() {
      }
    public int GetCount()=>this.items.Count;
    public Node this[int index] {get=>this.items[index];set=>this.items[index]=value;}
      public void Add(Node node) {
      this.items.Add(node);
      }
    public System.Collections.Generic.IEnumerator<Node>GetEnumerator()=>new midaLio.ItemEnumerator(this.items);
    global::System.Collections.IEnumerator global::System.Collections.IEnumerable.GetEnumerator()=>this.GetEnumerator();
    public override string ToString()=>midaLio.StringCipher.Decode("ew==");
    public override string Indent(int depth) {
      var builder=new System.Text.StringBuilder();
      var index=0;
      foreach (var node in this.items) {
        if (node is midaLio.NodeList||node is midaLio.ConfigNode) {
          builder.AppendFormat(midaLio.StringCipher.Decode(""),new string(' ',depth),index++,node.GetType().Name);
          builder.Append(node.Indent(depth+2));
          }
        else
        builder.AppendFormat(midaLio.StringCipher.Decode(""),new string(' ',depth),index++,node.GetType().Name,node.ToString());
        }
      return builder.ToString();
      }
    public override bool Equals(midaLio.Node other) {
      var list=other as midaLio.NodeList;
      if (list==null||list.GetCount()!=this.GetCount())
      return false;
      for (var i=0;i<this.GetCount();i++) if (!this.items[i].Equals(list[i]))
      return false;
      return true;
      }
    }
  }
