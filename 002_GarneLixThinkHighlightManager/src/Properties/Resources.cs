using System.IO;

namespace GarneLix.ThinkHighlight.Manager.Properties
{
	internal static class Resources
	{
		/// <summary>
		/// The bytes of the SQL CLR assembly ThinkHighlight.dll, embedded at build.
		/// </summary>
		internal static byte[] Assembly
		{
			get
			{
				using (Stream stream = typeof(Resources).Assembly.GetManifestResourceStream("ThinkHighlight.dll"))
				using (MemoryStream bytes = new MemoryStream())
				{
					stream.CopyTo(bytes);
					return bytes.ToArray();
				}
			}
		}
	}
}
