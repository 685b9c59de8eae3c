/*
 * Declares the handler signature for events that pass a sender and an MKO argument.
 */
namespace A;

internal delegate void UpdatedEventHandler(object sender, MKO e);
