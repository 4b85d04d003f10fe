using System;
using System.Collections.Generic;
using System.IO.Hashing;

namespace QuaraTo
{
	/// <summary>
	/// The RENVOFEN header written in front of a .p15 file: each int as its 4 little-endian
	/// bytes and the version text as one byte a char, 228 bytes with the header checksum.
	/// </summary>
	class RENVOFENHeader
	{
		public int headerVersion;
		public int appVersion;
		public char[] appVersionStr;
		public int fileVersion;
		public int fileType;
		public int fileSize;
		public int fileCrc;
		public int headerCrc;

		/// <summary>
		/// Without the header checksum the array is what that checksum is computed over.
		/// </summary>
		public byte[] CreateByteArray(bool bIncludeHeaderCrc)
		{
			List<byte> arrHeader = new List<byte>();

			arrHeader.AddRange(BitConverter.GetBytes(headerVersion));
			arrHeader.AddRange(BitConverter.GetBytes(appVersion));
			foreach (char c in appVersionStr)
			{
				arrHeader.Add((byte)c);
			}
			arrHeader.AddRange(BitConverter.GetBytes(fileVersion));
			arrHeader.AddRange(BitConverter.GetBytes(fileType));
			arrHeader.AddRange(BitConverter.GetBytes(fileSize));
			arrHeader.AddRange(BitConverter.GetBytes(fileCrc));

			if (bIncludeHeaderCrc)
			{
				arrHeader.AddRange(BitConverter.GetBytes(headerCrc));
			}

			return arrHeader.ToArray();
		}

		/// <summary>
		/// The CRC-32 of the bytes, as its 4 little-endian bytes.
		/// </summary>
		public static byte[] ComputeRhodesChecksum(byte[] data)
		{
			return Crc32.Hash(data);
		}
	}
}
