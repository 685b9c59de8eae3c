/*
 * Declares the handler signature for events that pass a sender and a VKO argument.
 */
namespace A;

internal delegate void ChangedEventHandler(object sender, VKO e);
