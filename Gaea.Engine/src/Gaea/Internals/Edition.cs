/*
 * Lists five editions with implicit values 0 through 4, so Community is the default.
 */
namespace Gaea.Internals {
	public enum Edition {
		Community,
		Indie,
		Professional,
		Enterprise,
		Ultra
	}
}
