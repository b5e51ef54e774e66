/*
 * Event arguments carrying an optional filter callback, an ApplyFilter flag that starts false, and
 * a reflective Dump.
 */
namespace Utils {
	using System;
	using System.Collections.Generic;

	public class BaseEventArgs : EventArgs {
		public Action<Subscriber, object, BaseEventArgs> Filter {
			get; set;
		}

		public IEnumerable<string> Dump() => Util.GetPropertyInfo(this);
		public bool ApplyFilter {
			get; set;
		} = false;
	}
}
