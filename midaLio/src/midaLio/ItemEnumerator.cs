namespace midaLio
{
	internal sealed class ItemEnumerator : global::System.Collections.Generic.IEnumerator<Node>, global::System.Collections.IEnumerator, global::System.IDisposable
	{
		private global::System.Collections.Generic.List<Node> items;

		private int index = -1;

		public ItemEnumerator(global::System.Collections.Generic.List<Node> items)
		{
			this.items = items;
		}

		public Node Current
		{
			get { return this.items[this.index]; }
		}

		object global::System.Collections.IEnumerator.Current
		{
			get { return this.Current; }
		}

		public void Dispose()
		{
		}

		public bool MoveNext()
		{
			this.index++;
			return this.index < this.items.Count;
		}

		public void Reset()
		{
			this.index = -1;
		}
	}
}
