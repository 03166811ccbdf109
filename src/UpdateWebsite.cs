/*
 * Holds a base address string and a bundle of PEM certificates as constants, and provides three
 * write callbacks that copy each chunk of unmanaged memory handed to them into managed storage:
 * decoded text in a StringBuilder, raw bytes in a list, or a file on disk. Each callback copies
 * size times nmemb bytes from the pointer and returns that same count, and none of them reads
 * userData. Receivers keep state across calls, so one instance should collect one transfer, and
 * the file receiver must be disposed after the last chunk to close its stream.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using System.Security.Cryptography;

namespace Uber
{
    public class UpdateWebsite
    {
        public static readonly string URL = "https://updates.example";
		
		/// <summary>
		/// Two PEM certificate blocks, each preceded by a label line and a row of equals signs and
		/// separated by a blank line; every line ends with CRLF except the final END line.
		/// </summary>
		public static readonly string Certificate =
			"ISRG Root X1\r\n" +
			"============\r\n" +
			"-----BEGIN CERTIFICATE-----\r\n" +
			"MIIFazCCA1OgAwIBAgIRAIIQz7DSQONZRGPgu2OCiwAwDQYJKoZIhvcNAQELBQAwTzELMAkGA1UE\r\n" +
			"BhMCVVMxKTAnBgNVBAoTIEludGVybmV0IFNlY3VyaXR5IFJlc2VhcmNoIEdyb3VwMRUwEwYDVQQD\r\n" +
			"EwxJU1JHIFJvb3QgWDEwHhcNMTUwNjA0MTEwNDM4WhcNMzUwNjA0MTEwNDM4WjBPMQswCQYDVQQG\r\n" +
			"EwJVUzEpMCcGA1UEChMgSW50ZXJuZXQgU2VjdXJpdHkgUmVzZWFyY2ggR3JvdXAxFTATBgNVBAMT\r\n" +
			"DElTUkcgUm9vdCBYMTCCAiIwDQYJKoZIhvcNAQEBBQADggIPADCCAgoCggIBAK3oJHP0FDfzm54r\r\n" +
			"Vygch77ct984kIxuPOZXoHj3dcKi/vVqbvYATyjb3miGbESTtrFj/RQSa78f0uoxmyF+0TM8ukj1\r\n" +
			"3Xnfs7j/EvEhmkvBioZxaUpmZmyPfjxwv60pIgbz5MDmgK7iS4+3mX6UA5/TR5d8mUgjU+g4rk8K\r\n" +
			"b4Mu0UlXjIB0ttov0DiNewNwIRt18jA8+o+u3dpjq+sWT8KOEUt+zwvo/7V3LvSye0rgTBIlDHCN\r\n" +
			"Aymg4VMk7BPZ7hm/ELNKjD+Jo2FR3qyHB5T0Y3HsLuJvW5iB4YlcNHlsdu87kGJ55tukmi8mxdAQ\r\n" +
			"4Q7e2RCOFvu396j3x+UCB5iPNgiV5+I3lg02dZ77DnKxHZu8A/lJBdiB3QW0KtZB6awBdpUKD9jf\r\n" +
			"1b0SHzUvKBds0pjBqAlkd25HN7rOrFleaJ1/ctaJxQZBKT5ZPt0m9STJEadao0xAH0ahmbWnOlFu\r\n" +
			"hjuefXKnEgV4We0+UXgVCwOPjdAvBbI+e0ocS3MFEvzG6uBQE3xDk3SzynTnjh8BCNAw1FtxNrQH\r\n" +
			"usEwMFxIt4I7mKZ9YIqioymCzLq9gwQbooMDQaHWBfEbwrbwqHyGO0aoSCqI3Haadr8faqU9GY/r\r\n" +
			"OPNk3sgrDQoo//fb4hVC1CLQJ13hef4Y53CIrU7m2Ys6xt0nUW7/vGT1M0NPAgMBAAGjQjBAMA4G\r\n" +
			"A1UdDwEB/wQEAwIBBjAPBgNVHRMBAf8EBTADAQH/MB0GA1UdDgQWBBR5tFnme7bl5AFzgAiIyBpY\r\n" +
			"9umbbjANBgkqhkiG9w0BAQsFAAOCAgEAVR9YqbyyqFDQDLHYGmkgJykIrGF1XIpu+ILlaS/V9lZL\r\n" +
			"ubhzEFnTIZd+50xx+7LSYK05qAvqFyFWhfFQDlnrzuBZ6brJFe+GnY+EgPbk6ZGQ3BebYhtF8GaV\r\n" +
			"0nxvwuo77x/Py9auJ/GpsMiu/X1+mvoiBOv/2X/qkSsisRcOj/KKNFtY2PwByVS5uCbMiogziUwt\r\n" +
			"hDyC3+6WVwW6LLv3xLfHTjuCvjHIInNzktHCgKQ5ORAzI4JMPJ+GslWYHb4phowim57iaztXOoJw\r\n" +
			"TdwJx4nLCgdNbOhdjsnvzqvHu7UrTkXWStAmzOVyyghqpZXjFaH3pO3JLF+l+/+sKAIuvtd7u+Nx\r\n" +
			"e5AW0wdeRlN8NwdCjNPElpzVmbUq4JUagEiuTDkHzsxHpFKVK7q4+63SM1N95R1NbdWhscdCb+ZA\r\n" +
			"JzVcoyi3B43njTOQ5yOf+1CceWxG1bQVs5ZufpsMljq4Ui0/1lvh+wjChP4kqKOJ2qxq4RgqsahD\r\n" +
			"YVvTH9w7jXbyLeiNdd8XM2w9U/t7y0Ff/9yi0GE44Za4rF2LN9d11TPAmRGunUHBcnWEvgJBQl9n\r\n" +
			"JEiU0Zsnvgc/ubhPgXRR4Xq37Z0j4r7g1SgEEzwxA57demyPxgcYxn/eR44/KJ4EBs+lVDR3veyJ\r\n" +
			"m+kXQ99b21/+jh5Xos1AnX5iItreGCc=\r\n" +
			"-----END CERTIFICATE-----\r\n" +
			"\r\n" +
			"ISRG Root X2\r\n" +
			"============\r\n" +
			"-----BEGIN CERTIFICATE-----\r\n" +
			"MIICGzCCAaGgAwIBAgIQQdKd0XLq7qeAwSxs6S+HUjAKBggqhkjOPQQDAzBPMQswCQYDVQQGEwJV\r\n" +
			"UzEpMCcGA1UEChMgSW50ZXJuZXQgU2VjdXJpdHkgUmVzZWFyY2ggR3JvdXAxFTATBgNVBAMTDElT\r\n" +
			"UkcgUm9vdCBYMjAeFw0yMDA5MDQwMDAwMDBaFw00MDA5MTcxNjAwMDBaME8xCzAJBgNVBAYTAlVT\r\n" +
			"MSkwJwYDVQQKEyBJbnRlcm5ldCBTZWN1cml0eSBSZXNlYXJjaCBHcm91cDEVMBMGA1UEAxMMSVNS\r\n" +
			"RyBSb290IFgyMHYwEAYHKoZIzj0CAQYFK4EEACIDYgAEzZvVn4CDCuwJSvMWSj5cz3es3mcFDR0H\r\n" +
			"ttwW+1qLFNvicWDEukWVEYmO6gbf9yoWHKS5xcUy4APgHoIYOIvXRdgKam7mAHf7AlF9ItgKbppb\r\n" +
			"d9/w+kHsOdx1ymgHDB/qo0IwQDAOBgNVHQ8BAf8EBAMCAQYwDwYDVR0TAQH/BAUwAwEB/zAdBgNV\r\n" +
			"HQ4EFgQUfEKWrt5LSDv6kviejM9ti6lyN5UwCgYIKoZIzj0EAwMDaAAwZQIwe3lORlCEwkSHRhtF\r\n" +
			"cP9Ymd70/aTSVaYgLXTWNLxBo1BfASdWtL4ndQavEi51mI38AjEAi/V3bNTIZargCyzuFJ0nN6T5\r\n" +
			"U6VR5CmD1/iQMVtCnwr1/q4AaOeMSQ+2b1tbFfLn\r\n" +
			"-----END CERTIFICATE-----";
    }

	/// <summary>
	/// Accumulates a response as text; the decoder field carries incomplete multi-byte sequences
	/// from one call to the next.
	/// </summary>
	public class CURLStringReceiver
	{
		/// <summary>
		/// Builds a new string from everything decoded so far on each read, so bytes of a character
		/// still incomplete in the decoder are not included.
		/// </summary>
		public string Data { get { return _builder.ToString();  } }

		private readonly StringBuilder _builder = new StringBuilder();

		private readonly Decoder _decoder = Encoding.UTF8.GetDecoder();

		public uint CurlWriteCallback(IntPtr ptr,
									  uint size, uint nmemb, IntPtr userData)
		{
			uint full = size * nmemb;
			// The chunk is not null-terminated, so the length must be passed explicitly; the bytes
			// go through one UTF-8 decoder, which keeps a character split between chunks whole.
			byte[] buf = new byte[full];
			Marshal.Copy(ptr, buf, 0, buf.Length);
			// GetMaxCharCount gives an upper bound, so the buffer cannot be too small; GetChars
			// returns how many chars it actually wrote, and only those are appended. For example,
			// a chunk ending in the first byte of a two-byte character appends nothing for that
			// byte until the next chunk supplies the second.
			char[] chars = new char[Encoding.UTF8.GetMaxCharCount(buf.Length)];
			_builder.Append(chars, 0, _decoder.GetChars(buf, 0, buf.Length, chars, 0));
			// Returning the full count reports the whole chunk as consumed; libcurl aborts the
			// transfer if a write callback returns any other value.
			return full;
		}
    }

	/// <summary>
	/// Collects the raw response bytes in arrival order, with no decoding.
	/// </summary>
	public class CURLDataReceiver
	{
		public List<byte> Data { get; private set; }

		public CURLDataReceiver()
		{
			Data = new List<byte>();
		}

		public uint CurlWriteCallback(IntPtr ptr,
									  uint size, uint nmemb, IntPtr userData)
		{
			uint full = size * nmemb;
			byte[] buf = new byte[full];
			Marshal.Copy(ptr, buf, 0, buf.Length);
			// Each chunk is appended after the previous ones, so the list ends up holding the
			// whole response.
			Data.AddRange(buf);
			return full;
		}
	}

	/// <summary>
	/// Streams the response straight to a file instead of holding it in memory.
	/// </summary>
	public class CURLFileReceiver : IDisposable
	{
		private FileStream _file;

		public CURLFileReceiver(string filePath)
		{
			// File.Create creates the file or truncates an existing one, so earlier contents at
			// that path are lost.
			_file = File.Create(filePath);
		}

		public uint CurlWriteCallback(IntPtr ptr, uint size, uint nmemb,
									  IntPtr userData)
		{
			uint full = size * nmemb;
			byte[] buf = new byte[full];
			Marshal.Copy(ptr, buf, 0, buf.Length);
			// The FileStream may buffer these writes, so the content is complete on disk only
			// after Dispose.
			_file.Write(buf, 0, buf.Length);
			return full;
		}

		/// <summary>
		/// Closes the stream, which flushes buffered data and releases the file handle; call it
		/// only once the transfer has ended.
		/// </summary>
		public void Dispose()
		{
			_file.Close();
			_file.Dispose();
		}
	}
}
