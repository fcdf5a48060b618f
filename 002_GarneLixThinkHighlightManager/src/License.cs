using System;
using System.IO;
using System.Text;

namespace GarneLix.ThinkHighlight.Manager
{
	/// <summary>
	/// A licence as activation stores it in master's IT_ThinkHighlight extended property: the edition
	/// id and the key (16 bytes each), the expiration date in ticks (8 bytes, 0 for none), then the
	/// organization and the email as length-prefixed UTF-8 strings.
	/// </summary>
	internal class License
	{
		public static readonly Guid DEVELOPER_EDITION = new Guid("AC94154E-0290-4D9B-B986-7B930483740A");

		public License(byte[] data)
		{
			using (BinaryReader reader = new BinaryReader(new MemoryStream(data), Encoding.UTF8))
			{
				Edition = new Guid(reader.ReadBytes(16));
				Key = new Guid(reader.ReadBytes(16));
				long ticks = reader.ReadInt64();
				ExpirationDate = ticks == 0 ? (DateTime?)null : new DateTime(ticks);
				Organization = reader.ReadString();
				Email = reader.ReadString();
			}
		}

		public Guid Edition { get; }
		public Guid Key { get; }
		public DateTime? ExpirationDate { get; }
		public string Organization { get; }
		public string Email { get; }
	}
}
