/*
 * Static helpers for EWS values: one turns a Base64 ID into hex, and the others detect and decode
 * Base64 MIME encoded-word subjects that EWS returns truncated.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace SelraNia.EmailGateway.Protocols.Ews
{
	#region EwsTools

	public sealed class EwsTools
	{
		/// <summary>
		/// Captures the charset and Base64 payload of the first =?charset?B?payload?= word; text
		/// outside it is dropped when decoding.
		/// </summary>
		private static readonly Regex subjectRegex = new Regex(@"(?:=\?)([^\?]+)(?:\?B\?)([^\?]*)(?:\?=)", RegexOptions.Compiled);

		public static string DecodeID(string s)
		{
			// Example: bytes 0x0A and 0xFF give "0A-FF", then "0AFF".
			return BitConverter.ToString(Convert.FromBase64String(s)).Replace("-", string.Empty);
		}

		public static string DecodeSubject(string s)
		{
			Match match = subjectRegex.Match(s);
			if (match == null || !match.Success)
			{
				return s;
			}

			Encoding encoding = Encoding.GetEncoding(match.Groups[1].Value);
			byte[] bytes = Convert.FromBase64String(match.Groups[2].Value);
			return encoding.GetString(bytes);
		}

		/// <summary>
		/// As a workaround, EWS truncates a long subject if necessary in response.
		/// </summary>
		public static bool IsSubjectTruncated(string subject)
		{
			return !string.IsNullOrEmpty(subject) && subject.StartsWith("=?") && subject.EndsWith("...");
		}
	}

	#endregion
}
