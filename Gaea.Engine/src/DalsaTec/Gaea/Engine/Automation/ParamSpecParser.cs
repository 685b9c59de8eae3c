/*
 * Turns a one-line parameter declaration of the form type:name(values)[metadata]=current into a
 * ParamSpec, and writes a ParamSpec back out as text. Parse finds the type keyword before the
 * first colon, then the parenthesised value section, then the optional metadata brackets and the
 * '=' that follow it, and converts each piece according to the type. All the scanners share one
 * set of rules: text inside single quotes is skipped, a backslash escapes the next character, and
 * nesting depth is counted. ToSyntax builds its text from the Segment overloads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace DalsaTec.Gaea.Engine.Automation;

/// <summary>
/// Parses and serializes UI-friendly Gaea parameter declaration syntax.
/// </summary>
public static class ParamSpecParser
{
	/// <summary>
	/// Parses a single <c>ParamSpec</c> declaration.
	/// </summary>
	/// <param name="text">Declaration text.</param>
	/// <returns>The parsed <see cref="ParamSpec"/>.</returns>
	/// <exception cref="FormatException">Thrown when the declaration syntax or primitive values are invalid.</exception>
	public static ParamSpec Parse(string text)
	{
		text = text.Trim();
		// The first colon in the text ends the type keyword, even if another colon appears later
		// inside a quoted name or value.
		int colon = text.IndexOf(':');
		if (colon < 0) throw new FormatException("ParamSpec must begin with '<type>:'.");
		ParamType type = ParseType(text[..colon].Trim());
		// FindClosingBrace returns -1 when open is -1, so a single check covers both a missing '('
		// and an unbalanced one.
		int open = text.IndexOf('(', colon + 1);
		int close = FindClosingBrace(text, open);
		if (open < 0 || close < 0) throw new FormatException("ParamSpec must contain a name and value section.");
		// Both searches begin after the value section and skip quoted text and nested brackets, so
		// an '=' inside the metadata brackets is never taken as the start of the current value.
		int bracketOpen = FindOpeningBracket(text, '[', close + 1);
		int equalsIndex = FindOpeningBracket(text, '=', close + 1);
		if (equalsIndex < 0) throw new FormatException("ParamSpec metadata section must be closed with '>'.");
		IReadOnlyDictionary<string, string> metadata = new Dictionary<string, string>();
		// Brackets count as metadata only when they come before the '='. Brackets after the '='
		// belong to the current value.
		if (bracketOpen >= 0 && bracketOpen < equalsIndex)
		{
			int bracketClose = FindClosingBracket(text, bracketOpen);
			if (bracketClose < 0 || bracketClose > equalsIndex) throw new FormatException("Metadata bracket section is not closed before the value section.");
			metadata = ParseMetadata(text[(bracketOpen + 1)..bracketClose]);
		}
		string name = text[(colon + 1)..open].Trim();
		string valueSection = text[(open + 1)..close].Trim();
		string currentSection = text[(equalsIndex + 1)..].Trim();
		// For example, "float:Height(0.5, 0, 1)=0.25" gives values ["0.5","0","1"], which become
		// default 0.5, min 0 and max 1, with a current value of 0.25.
		List<string> values = SplitTopLevel(valueSection);
		List<string> current = SplitTopLevel(currentSection);
		// For enums the default is always 0 and the current value is read as an int. For colours,
		// both sections are split on commas into floats. For strings, every value after the first
		// is parsed as a bool flag.
		return type switch
		{
			ParamType.Float => new ParamSpec(type, name, Number(values[0]), Number(currentSection), Number(values[1]), Number(values[2]), Metadata: metadata),
			ParamType.Int => new ParamSpec(type, name, Int(values[0]), Int(currentSection), Int(values[1]), Int(values[2]), Metadata: metadata),
			ParamType.Bool => new ParamSpec(type, name, Bool(values[0]), Bool(currentSection), Metadata: metadata),
			ParamType.Enum => new ParamSpec(type, name, 0, Int(currentSection), EnumItems: ParseEnum(valueSection), Metadata: metadata),
			ParamType.Color => new ParamSpec(type, name, ColorValues(values), ColorValues(current), Metadata: metadata),
			ParamType.String => new ParamSpec(type, name, Text(values[0]), Text(currentSection), Flags: values.Skip(1).Select(Bool).ToArray(), Metadata: metadata),
			_ => throw new NotSupportedException(type.ToString())
		};
	}

	/// <summary>
	/// Attempts to parse a single <c>ParamSpec</c> declaration without throwing.
	/// </summary>
	/// <param name="text">Declaration text.</param>
	/// <param name="spec">Parsed spec when successful.</param>
	/// <returns><see langword="true"/> when parsing succeeds.</returns>
	public static bool TryParse(string text, out ParamSpec spec)
	{
		// The bare catch turns any exception from Parse into false, including format, overflow and
		// index errors, and leaves spec at its default.
		try { spec = Parse(text); return true; }
		catch { spec = default; return false; }
	}

	/// <summary>
	/// Serializes a <c>ParamSpec</c> declaration, including metadata when present.
	/// </summary>
	/// <param name="spec">Parameter specification.</param>
	/// <returns>Serialized declaration text.</returns>
	public static string ToSyntax(ParamSpec spec)
	{
		// Lowercasing the enum name gives the same keywords that ParseType accepts.
		string type = spec.Type.ToString().ToLowerInvariant();
		string value = spec.Segment();
		string metadata = spec.Metadata.Segment();
		string current = Segment(spec.Current);
		// The text that goes between the value segment and the metadata segment comes from
		// StringTable.Lookup.
		return $"{type}:{spec.Name}({value}{StringTable.Lookup(265)}{metadata}={current}";
	}

	/// <summary>
	/// Float and int are written as default,min,max. Enum items are quoted only when QuoteIfNeeded
	/// requires it. A colour default is cast to float[] and written comma-separated.
	/// </summary>
	private static string Segment(this ParamSpec spec) => spec.Type switch
	{
		ParamType.Float => $"{Segment(spec.Default)},{Segment(spec.Min)},{Segment(spec.Max)}",
		ParamType.Int => $"{Segment(spec.Default)},{Segment(spec.Min)},{Segment(spec.Max)}",
		ParamType.Bool => Segment(spec.Default),
		ParamType.Enum => "{"+string.Join(",",spec.EnumItems?.Select(QuoteIfNeeded)??Array.Empty<string>())+"}",
		ParamType.Color => Segment((float[])spec.Default),
		ParamType.String => string.Join(",",new[]{Segment(spec.Default)}.Concat((spec.Flags!=null&&spec.Flags.Length>0)?spec.Flags.Select(Segment):Array.Empty<string>())),
		_ => throw new NotSupportedException(spec.Type.ToString())
	};
	/// <summary>
	/// An entry whose value is "true" in any case is written as a bare key, which is the same form
	/// ParseMetadata reads back as "true". Other values are quoted unless they parse as a bool, int
	/// or float.
	/// </summary>
	private static string Segment(this IReadOnlyDictionary<string,string>? values) => values is null || values.Count==0 ? string.Empty : "[" +string.Join(",",values.Select(x=>string.Equals(x.Value,"true",StringComparison.OrdinalIgnoreCase)?x.Key:x.Key+"="+FormatScalar(x.Value)))+"]";
	private static string FormatScalar(string value) => bool.TryParse(value, out _) || int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out _) || float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _)?value:Quote(value);
	/// <summary>
	/// Floats and doubles always keep at least one decimal place, so 2f becomes "2.0" and 0.125
	/// stays "0.125". Double arrays use a format without the forced decimal.
	/// </summary>
	private static string Segment(object? value) => value switch { float f => f.ToString("0.0########", CultureInfo.InvariantCulture), double d => d.ToString("0.0########", CultureInfo.InvariantCulture), int i => i.ToString(CultureInfo.InvariantCulture), bool b => Segment(b), string s => Quote(s), float[] fs => Segment(fs), double[] ds => string.Join(" ",ds.Select(x=>x.ToString("0.########",CultureInfo.InvariantCulture))), int[] ints => string.Join(" ",ints.Select(x=>x.ToString(CultureInfo.InvariantCulture))), _ => Convert.ToString(value,CultureInfo.InvariantCulture)??string.Empty };
	private static string Segment(float[]? value) => string.Join(",",value!.Select(x=>x.ToString("0.0########",CultureInfo.InvariantCulture)));
	private static string Segment(bool value) => value ? "True" : "False";
	/// <summary>
	/// Quoting is needed for whitespace, commas, quotes and brackets, because the scanners would
	/// otherwise treat those characters as separators or structure.
	/// </summary>
	private static string QuoteIfNeeded(string value) => value.Any(char.IsWhiteSpace) || value.Contains(',') || value.Contains('\'') || value.Contains('[') || value.Contains(']') ? Quote(value) : value;
	/// <summary>
	/// Backslashes are doubled, newlines become backslash-n and quotes become backslash-quote. Text
	/// reverses these replacements.
	/// </summary>
	private static string Quote(string value) => "'"+value.Replace("\\","\\\\").Replace("\n","\\n").Replace("'","\\'")+"'";
	private static ParamType ParseType(string value) => value.ToLowerInvariant() switch { "float"=>ParamType.Float,"int"=>ParamType.Int,"bool"=>ParamType.Bool,"enum"=>ParamType.Enum,"color"=>ParamType.Color,"string"=>ParamType.String,_=>throw new FormatException($"Unknown ParamSpec type: {value}.") };
	/// <summary>
	/// Scanning starts on the opening '(' itself, so depth becomes 1 straight away, and the match
	/// is the ')' that brings it back to 0. Parentheses inside quotes are ignored, and unbalanced
	/// text returns -1.
	/// </summary>
	private static int FindClosingBrace(string text, int start) { if (start<0) return -1; bool inString=false,escape=false;int depth=0;for(int i=start;i<text.Length;i++){char ch=text[i];if(inString){if(escape)escape=false;else if(ch=='\\')escape=true;else if(ch=='\'')inString=false;}else if(ch=='\'')inString=true;else if(ch=='(')depth++;else if(ch==')'){depth--;if(depth==0)return i;}}return -1; }
	private static int FindOpeningBracket(string text, char target, int start)
	{
		bool inString = false, escape = false; int parenDepth = 0, bracketDepth = 0;
		for (int i = start; i < text.Length; i++)
		{
			char ch = text[i];
			if (inString) { if (escape) escape = false; else if (ch == '\\') escape = true; else if (ch == '\'') inString = false; continue; }
			if (ch == '\'') { inString = true; continue; }
			// The target is tested before the depth is updated, so a '[' searched for at the top
			// level is found before it can raise bracketDepth.
			if (ch == target && parenDepth == 0 && bracketDepth == 0) return i;
			if (ch == '(') parenDepth++; else if (ch == ')') parenDepth--;
			else if (ch == '[') bracketDepth++; else if (ch == ']') bracketDepth--;
		}
		return -1;
	}
	private static int FindClosingBracket(string text, int start)
	{
		// The caller must pass the index of a '['. Any other position, or -1, returns -1.
		if (start < 0 || text[start] != '[') return -1;
		bool inString=false,escape=false;int depth=0;
		for(int i=start;i<text.Length;i++)
		{
			char ch=text[i];
			if(inString){if(escape)escape=false;else if(ch=='\\')escape=true;else if(ch=='\'')inString=false;continue;}
			if(ch=='\'')inString=true;else if(ch=='[')depth++;else if(ch==']'){depth--;if(depth==0)return i;}
		}
		return -1;
	}
	private static IReadOnlyDictionary<string,string> ParseMetadata(string text)
	{
		// Keys are matched ignoring case, so a duplicate key in any case overwrites the earlier
		// entry.
		var result=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
		// For example, "hidden, label='A b'" gives hidden="true" and label="A b". A quoted value
		// is unescaped through Text, while an unquoted one is stored as written.
		foreach(string item in SplitTopLevel(text)){if(string.IsNullOrWhiteSpace(item))continue;int equals=FindOpeningBracket(item,'=',0);if(equals<0) result[item.Trim()]="true";else{string key=item[..equals].Trim(),raw=item[(equals+1)..].Trim();if(raw.Length>=2&&raw[0]=='\''&&raw[^1]=='\'')raw=Text(raw);result[key]=raw;}}
		return result;
	}
	/// <summary>
	/// Blank items are dropped and quoted items are read through Text, so "{A, 'B C'}" yields
	/// ["A", "B C"].
	/// </summary>
	private static string[] ParseEnum(string value) { value=value.Trim(); if(!value.StartsWith("{")||!value.EndsWith("}"))throw new FormatException("Enum values must be inside braces."); return SplitTopLevel(value[1..^1]).Select(x=>x.Trim()).Where(x=>x.Length>0).Select(x=>x.Length>=2&&x[0]=='\''&&x[^1]=='\''?Text(x):x).ToArray(); }
	private static List<string> SplitTopLevel(string text)
	{
		var result=new List<string>();var current=new StringBuilder();bool inString=false,escape=false;int parens=0,brackets=0;
		foreach(char ch in text)
		{
			if(inString){current.Append(ch);if(escape)escape=false;else if(ch=='\\')escape=true;else if(ch=='\'')inString=false;continue;}
			// A comma splits items only when it is outside quotes, parentheses and brackets.
			switch(ch){case '\'':inString=true;current.Append(ch);break;case '(':parens++;current.Append(ch);break;case ')':parens--;current.Append(ch);break;case '[':brackets++;current.Append(ch);break;case ']':brackets--;current.Append(ch);break;case ',' when parens==0&&brackets==0:result.Add(current.ToString().Trim());current.Clear();break;default:current.Append(ch);break;}
		}
		// Empty text still yields one empty item, so values[0] exists. A trailing comma, as in
		// "a,", adds no empty item at the end.
		if(current.Length>0 || text.Length==0)result.Add(current.ToString().Trim());
		return result;
	}
	private static float[] ColorValues(IEnumerable<string> values) => values.Select(Number).ToArray();
	/// <summary>
	/// The invariant culture makes "0.5" parse the same way under every locale.
	/// </summary>
	private static float Number(string value) => float.Parse(value.Trim(),NumberStyles.Float,CultureInfo.InvariantCulture);
	private static int Int(string value) => int.Parse(value.Trim(),NumberStyles.Integer,CultureInfo.InvariantCulture);
	/// <summary>
	/// bool.Parse accepts "true" or "false" in any case, with surrounding whitespace trimmed first.
	/// </summary>
	private static bool Bool(string value) => bool.Parse(value.Trim());
	/// <summary>
	/// The value must be wrapped in single quotes. The result has the quotes removed and
	/// backslash-n, backslash-quote and a doubled backslash turned back into a newline, a quote
	/// and a backslash.
	/// </summary>
	private static string Text(string value) { value=value.Trim(); if(value.Length<2||value[0]!='\''||value[^1]!='\'')throw new FormatException("String value must be quoted."); return Unescape(value[1..^1]); }
	private static string Unescape(string value)
	{
		var sb=new StringBuilder();
		for(int i=0;i<value.Length;i++)
		{
			char ch=value[i];
			if(ch=='\\'&&i+1<value.Length)
			{
				char next=value[++i];
				if(next=='n')sb.Append('\n');
				else if(next=='\''||next=='\\')sb.Append(next);
				else sb.Append('\\').Append(next);
			}
			else sb.Append(ch);
		}
		return sb.ToString();
	}
}
