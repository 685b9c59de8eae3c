/*
 * Converts text into a list of numeric tokens separated by ^, and parses such lists back. Letters
 * become 1 to 26, a space becomes 27, and any other character becomes its code with a leading 0
 * and a trailing ***.
 */
using System;
using System.Collections.Generic;

internal class CharCodec
{
	/// <summary>
	/// Encode UTF8 string to internal format
	/// </summary>
	public static string ToCharCodes(string input)
	{
		// Whitespace-only input, even a single space, yields an empty string rather than "27".
		if (string.IsNullOrWhiteSpace(input))
			return string.Empty;

		var result = new List<string>();
		string upper = input.ToUpperInvariant();

		for (int i = 0; i < upper.Length; i++)
		{
			char ch = upper[i];
			// Example: "Hi!" is upper-cased to "HI!" and encodes as "8^9^033***".
			if (ch >= 'A' && ch <= 'Z')
			{
				// Convert A-Z to 1-26
				int num = ch - 'A' + 1;
				result.Add(num.ToString());
			}
			else if (ch == ' ')
			{
				result.Add("27");
			}
			else
			{
				// For chars outside A-Z and space, encode as their character code between markers
				result.Add($"0{(int)ch}***");
			}
		}

		// Join all with ^
		return string.Join("^", result);
	}

	/// <summary>
	/// Decode internal format string back to UTF8
	/// </summary>
	public static string FromCharCodes(string encoded)
	{
		if (string.IsNullOrWhiteSpace(encoded))
			return string.Empty;

		var sb = new System.Text.StringBuilder();
		// RemoveEmptyEntries drops empty tokens, so doubled separators are ignored.
		var parts = encoded.Split('^', StringSplitOptions.RemoveEmptyEntries);

		foreach (var part in parts)
		{
			if (part == "27")
			{
				sb.Append(' ');
				continue;
			}

			if (part.StartsWith("0") && part.EndsWith("***"))
			{
				// Decode the character code between the markers
				if (int.TryParse(part.Substring(1, part.Length - 4), out int code))
					sb.Append((char)code);
				continue;
			}

			// Letters come back as capitals only; for example "8" gives 'A' + 7 = 'H', while a
			// token such as "28" throws FormatException.
			if (int.TryParse(part, out int num) && num >= 1 && num <= 26)
			{
				char ch = (char)('A' + num - 1);
				sb.Append(ch);
			}
			else
			{
				throw new FormatException("Invalid encoded segment: " + part);
			}
		}

		return sb.ToString();
	}
}
