/*
 * Declares ALJ, a delegate with the .NET event-handler shape: it takes a sender object and a KLJ
 * argument and returns nothing.
 */
namespace A
{
	internal delegate void ALJ(object sender, KLJ e);
}
