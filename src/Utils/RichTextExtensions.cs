using System.Text;

namespace Telrovik.Utils
{
	public static class RichTextExtensions
	{
		private const string RichTextStart = @"{\rtf1";

		public static bool IsRichText(this string text)
		{
			return text.TrimStart().StartsWith(RichTextStart);
		}

		/// <summary>
		/// Wraps plain text in a minimal RTF document: control characters are escaped, line breaks
		/// become paragraphs and characters outside ASCII are written as \u escapes.
		/// </summary>
		public static string ToRichText(this string text)
		{
			var rtf = new StringBuilder(RichTextStart + @"\ansi\deff0{\fonttbl{\f0 Arial;}}\f0 ");
			foreach (var c in text.Replace("\r\n", "\n"))
			{
				switch (c)
				{
					case '\\':
					case '{':
					case '}':
						rtf.Append('\\').Append(c);
						break;
					case '\n':
						rtf.Append(@"\par ");
						break;
					default:
						if (c > 127)
						{
							rtf.Append(@"\u").Append((short)c).Append('?');
						}
						else
						{
							rtf.Append(c);
						}
						break;
				}
			}
			return rtf.Append('}').ToString();
		}
	}
}
