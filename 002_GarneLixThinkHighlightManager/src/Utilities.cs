/*
 * Helpers the manager shares: its own version text, form-urlencoded encoding and decoding of
 * name-value pairs, and a rough email address format check.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace GarneLix.ThinkHighlight.Manager
{
	internal static class Utilities
	{
		/// <summary>
		/// The manager's own product version, such as 1.0.0.0.
		/// </summary>
		public static string GetProductVersion()
		{
			return typeof(Utilities).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;
		}

		/// <summary>
		/// Form-urlencoded text, as in productID=8e57&amp;version=1.0.0.0.
		/// </summary>
		public static string ToNameValueString(NameValueCollection collection)
		{
			// A key holding several values is written once with them comma-joined, so a=1 and a=2
			// give a=1%2C2; a null value becomes an empty one.
			return string.Join("&", collection.AllKeys.Select(key => Uri.EscapeDataString(key) + "=" + Uri.EscapeDataString(collection[key] ?? string.Empty)));
		}

		/// <summary>
		/// Reads form-urlencoded text back; a name without '=' gets an empty value.
		/// </summary>
		public static NameValueCollection ToNameValueCollection(string text)
		{
			NameValueCollection collection = new NameValueCollection();
			foreach (string pair in text.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
			{
				// Only the first '=' splits, so a=b=c gives name a and value b=c.
				int separator = pair.IndexOf('=');
				string name = separator < 0 ? pair : pair.Substring(0, separator);
				string value = separator < 0 ? string.Empty : pair.Substring(separator + 1);
				collection.Add(Decode(name), Decode(value));
			}
			return collection;
		}

		private static string Decode(string value)
		{
			// '+' becomes a space before percent-decoding, so x+y%2B reads as 'x y+'.
			return Uri.UnescapeDataString(value.Replace('+', ' '));
		}

		public static bool IsValidEmailAddress(string email)
		{
			return email != null && Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s.]+$");
		}
	}
}
