/*
 * Stands in for the control panel SDK's CRC32 helper: the IEEE CRC-32 of part of a buffer, worked
 * out by the System.IO.Hashing package.
 */
using System;
using System.IO.Hashing;

namespace ModuleShared
{
	public static class CRC32
	{
		public static uint Compute(byte[] data, int offset, int count)
		{
			return Crc32.HashToUInt32(new ReadOnlySpan<byte>(data, offset, count));
		}
	}
}
