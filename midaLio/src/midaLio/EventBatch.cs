namespace midaLio
{
	internal sealed class EventBatch<T0, T1>
	{
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		private readonly T0 lastEventIdValue;

		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		private readonly T1 eventsValue;

		[System.Diagnostics.DebuggerHidden]
		public EventBatch(T0 lastEventId, T1 events)
		{
			this.lastEventIdValue = lastEventId;
			this.eventsValue = events;
		}

		public T0 lastEventId
		{
			get { return this.lastEventIdValue; }
		}

		public T1 events
		{
			get { return this.eventsValue; }
		}

		[System.Diagnostics.DebuggerHidden]
		public override bool Equals(object obj)
		{
			EventBatch<T0, T1> other = obj as EventBatch<T0, T1>;
			return (object)this == (object)other || ((other != null && System.Collections.Generic.EqualityComparer<T0>.Default.Equals(this.lastEventIdValue, other.lastEventIdValue)) && System.Collections.Generic.EqualityComparer<T1>.Default.Equals(this.eventsValue, other.eventsValue));
		}

		[System.Diagnostics.DebuggerHidden]
		public override int GetHashCode()
		{
			return ((1515559696 + System.Collections.Generic.EqualityComparer<T0>.Default.GetHashCode(this.lastEventIdValue)) * -1521134295) + System.Collections.Generic.EqualityComparer<T1>.Default.GetHashCode(this.eventsValue);
		}

		[System.Diagnostics.DebuggerHidden]
		public override string ToString()
		{
			string format = StringCipher.Decode("CiQhDyDN+e4HOm8XCNqtllEkMR5tnujdFDF1EGGDrdBAIiEePA==");
			object[] values = new object[2];
			T0 id = this.lastEventIdValue;
			values[0] = (object)id != null ? id.ToString() : null;
			T1 items = this.eventsValue;
			values[1] = (object)items != null ? items.ToString() : null;
			return string.Format((System.IFormatProvider)null, format, values);
		}
	}
}
