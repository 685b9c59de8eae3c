/*
 * Holds serializable help records and a text codec that turns letters into numbered tokens and
 * back. Flub entries can nest through their own Flubs array to form a tree, and NodeHelp names a
 * node and lists its top-level Flub entries. TextCodec's two methods share no state, only the
 * underscore-joined token format.
 */
using System;

namespace DalsaTec.Gaea.Engine.Core
{
    /// <summary>
    /// A Flub may hold child Flub entries, so a tree of any depth can be built; nothing here ties
    /// IsGroup to whether Flubs is set.
    /// </summary>
    [Serializable]
    public class Flub
    {
        private string _name;
        private string _description;
        private string _type;
        private bool _isGroup;
        private Flub[] _flubs;

        public string Name { get => _name; set => _name = value; }
        public string Description { get => _description; set => _description = value; }
        public string Type { get => _type; set => _type = value; }
        public bool IsGroup { get => _isGroup; set => _isGroup = value; }
        public Flub[] Flubs { get => _flubs; set => _flubs = value; }
    }

    [Serializable]
    public class NodeHelp
    {
        private string _name;
        private string _description;
        private Flub[] _flubs;

        public string Name { get => _name; set => _name = value; }
        public string Description { get => _description; set => _description = value; }
        public Flub[] Flubs { get => _flubs; set => _flubs = value; }
    }
}

internal class TextCodec
{
    /// <summary>
    /// Uppercases first, so case is lost: "ab" becomes "AB", then tokens "1" and "2", giving "1_2".
    /// Letters map to their alphabet position from 1 to 26, and any other character becomes CHAR,
    /// its UTF-16 code and End, so a space gives CHAR32End.
    /// </summary>
    public static string EncodeText(string characters)
    {
        // Null, empty and whitespace-only input all give an empty string, so a lone space is not
        // encoded.
        if (string.IsNullOrWhiteSpace(characters))
        {
            return string.Empty;
        }

        var where = new System.Collections.Generic.List<string>();
        var alphabet = characters.ToUpperInvariant();
        for (var i = 0; i < alphabet.Length; i++)
        {
            var c = alphabet[i];
            if (c >= 'A' && c <= 'Z')
            {
                var ci = (c - 'A') + 1;
                where.Add(ci.ToString());
            }
            else if (c == 'X')
            {
                where.Add("EX");
            }
            else
            {
                where.Add($"CHAR{(int)c}End");
            }
        }

        return string.Join("_", where);
    }

    public static string DecodeText(string tokens)
    {
        if (string.IsNullOrWhiteSpace(tokens))
        {
            return string.Empty;
        }

        var sb = new System.Text.StringBuilder();
        // Empty entries are dropped, so doubled or trailing underscores are ignored.
        var tokenArray = tokens.Split('_', StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < tokenArray.Length; i++)
        {
            var token = tokenArray[i];
            if (token == "EX")
            {
                sb.Append('X');
                continue;
            }

            if (token.StartsWith("CHAR") && token.EndsWith("End"))
            {
                if (int.TryParse(token.Substring(1, token.Length - 2), out var cv1) == false)
                {
                    continue;
                }

                sb.Append((char)cv1);
                continue;
            }

            // "1" gives 'A' and "26" gives 'Z'; a token matching no rule, such as "0" or "27",
            // reaches the FormatException below.
            if (int.TryParse(token, out var cv) && cv >= 1 && cv <= 26)
            {
                var c = (char)('A' + (cv - 1));
                sb.Append(c);
                continue;
            }

            throw new FormatException($"Unkown token: {token}");
        }

        return sb.ToString();
    }
}
