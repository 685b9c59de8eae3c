using System;

namespace DalsaTec.Gaea.Engine;

internal static class AddressParser
{
	/// <summary>
	/// Parses an address into its host and optional port.
	/// </summary>
	/// <param name="address"></param>
	/// <returns></returns>
	/// <exception cref="ArgumentException"></exception>
	/// <exception cref="FormatException"></exception>
	public static (string Host, int? Port) Parse(string address)
	{
		if (string.IsNullOrWhiteSpace(address))
		{
			throw new ArgumentException("The input string cannot be empty or whitespace.");
		}

		// A scheme is prefixed when missing so host:port forms parse as an absolute URI.
		if (!Uri.TryCreate(address.Contains("://") ? address : "http://" + address, UriKind.Absolute, out var uri))
		{
			throw new FormatException("The given address is invalid.");
		}
		
		var host = uri.Host;
		// A port equal to the scheme's default, such as 80 for the added http, is reported as
		// null.
		var port = !uri.IsDefaultPort ? uri.Port : (int?)null;
		return (host, port);
	}
}
