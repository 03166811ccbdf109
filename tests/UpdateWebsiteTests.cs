/*
 * Tests the three receivers' write callbacks by feeding them bytes the way libcurl would, then
 * checking the count each callback returns and the string, byte list or file it builds up. Feed is
 * the shared path: it copies a byte array into unmanaged memory, calls the callback with a size
 * and item count, and frees the memory afterwards. The last test reads the PEM bundle and compares
 * the SHA-256 fingerprints of the two certificates in it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

namespace Uber.Tests
{
	public class UpdateWebsiteTests
	{
		/// <summary>
		/// Hands bytes to a write callback as libcurl does: copied into native memory, as nmemb
		/// items of the given size.
		/// </summary>
		private static uint Feed(Func<IntPtr, uint, uint, IntPtr, uint> callback, byte[] bytes, uint size)
		{
			// Math.Max allocates at least one byte, so an empty array still gets a valid pointer.
			IntPtr ptr = Marshal.AllocHGlobal(Math.Max(bytes.Length, 1));
			try
			{
				Marshal.Copy(bytes, 0, ptr, bytes.Length);
				// The item count is length divided by size, so 6 bytes at size 2 arrive as 3
				// items; size should divide the length.
				return callback(ptr, size, (uint) bytes.Length / size, IntPtr.Zero);
			}
			finally
			{
				Marshal.FreeHGlobal(ptr);
			}
		}

		[Fact]
		public void StringReceiverJoinsChunksAndDecodesUtf8SplitBetweenThem()
		{
			CURLStringReceiver receiver = new CURLStringReceiver();
			Assert.Equal(7u, Feed(receiver.CurlWriteCallback, Encoding.ASCII.GetBytes("Hello, "), 1));
			Assert.Equal(5u, Feed(receiver.CurlWriteCallback, Encoding.ASCII.GetBytes("world"), 5));
			Assert.Equal("Hello, world", receiver.Data);

			CURLStringReceiver split = new CURLStringReceiver();
			// 0xC3 0xA9 is the UTF-8 encoding of é, split over two calls, so the receiver must not
			// decode each chunk on its own.
			Feed(split.CurlWriteCallback, new byte[] { 0x68, 0xC3 }, 1);
			Feed(split.CurlWriteCallback, new byte[] { 0xA9, 0x21 }, 1);
			Assert.Equal("h\u00E9!", split.Data);
		}

		[Fact]
		public void DataReceiverAppendsChunksInOrderAndNothingForZeroBytes()
		{
			CURLDataReceiver receiver = new CURLDataReceiver();
			// 3 items of size 2 give 6, so the callback reports bytes, not items.
			Assert.Equal(6u, Feed(receiver.CurlWriteCallback, new byte[] { 1, 2, 3, 4, 5, 6 }, 2));
			Assert.Equal(2u, Feed(receiver.CurlWriteCallback, new byte[] { 7, 8 }, 1));
			Assert.Equal(0u, Feed(receiver.CurlWriteCallback, new byte[0], 1));
			Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, receiver.Data.ToArray());
		}

		[Fact]
		public void FileReceiverOverwritesFileWithChunks()
		{
			string path = Path.GetTempFileName();
			try
			{
				// The old text is longer than "new body", so leftover bytes would show that the
				// file was not truncated.
				File.WriteAllText(path, "an older and longer file");
				using (CURLFileReceiver receiver = new CURLFileReceiver(path))
				{
					Assert.Equal(4u, Feed(receiver.CurlWriteCallback, Encoding.ASCII.GetBytes("new "), 2));
					Assert.Equal(4u, Feed(receiver.CurlWriteCallback, Encoding.ASCII.GetBytes("body"), 1));
				}
				// The file is read only after the using block has disposed the receiver.
				Assert.Equal("new body", File.ReadAllText(path));
			}
			finally
			{
				File.Delete(path);
			}
		}

		[Fact]
		public void CertificateBundleHoldsIsrgRootX1AndX2()
		{
			X509Certificate2Collection certificates = new X509Certificate2Collection();
			certificates.ImportFromPem(UpdateWebsite.Certificate);
			Assert.Equal(2, certificates.Count);
			Assert.Equal("96BCEC06264976F37460779ACF28C5A7CFE8A3C0AAE11A8FFCEE05C0BDDF08C6",
				certificates[0].GetCertHashString(HashAlgorithmName.SHA256));
			Assert.Equal("69729B8E15A86EFC177A57AFB7171DFC64ADD28C2FCA8CF1507E34453CCB1470",
				certificates[1].GetCertHashString(HashAlgorithmName.SHA256));
		}
	}
}
