/*
 * Immutable record pairing a target object and a Guid with the two-argument callback to run for
 * it.
 */
namespace Utils {
	using System;

	public class Subscriber {
		public object Reference { get; }
		public Guid GID { get; }
		public Action<object, object> MethodDelegate { get; }

		public Subscriber(object reference, Guid gid, Action<object, object> methodDelegate) {
			Reference = reference;
			GID = gid;
			MethodDelegate = methodDelegate;
		}
	}
}
