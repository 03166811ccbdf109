using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Uber.Example
{
	/// <summary>
	/// Downloads a URL with the real libcurl into each receiver, checked against
	/// UpdateWebsite.Certificate as libcurl's CA file.
	/// </summary>
	public static class Program
	{
		private const int CURLOPT_URL = 10002;
		private const int CURLOPT_CAINFO = 10065;
		private const int CURLOPT_WRITEFUNCTION = 20011;

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate uint WriteFunction(IntPtr ptr, uint size, uint nmemb, IntPtr userData);

		[DllImport("libcurl.so.4")]
		private static extern IntPtr curl_easy_init();

		[DllImport("libcurl.so.4")]
		private static extern int curl_easy_setopt(IntPtr curl, int option, string value);

		[DllImport("libcurl.so.4")]
		private static extern int curl_easy_setopt(IntPtr curl, int option, WriteFunction value);

		[DllImport("libcurl.so.4")]
		private static extern int curl_easy_perform(IntPtr curl);

		[DllImport("libcurl.so.4")]
		private static extern void curl_easy_cleanup(IntPtr curl);

		[DllImport("libcurl.so.4")]
		private static extern IntPtr curl_easy_strerror(int code);

		public static int Main(string[] args)
		{
			string url = args.Length > 0 ? args[0] : UpdateWebsite.URL;
			string filePath = args.Length > 1 ? args[1] : "download.bin";
			string caFile = Path.GetTempFileName();
			File.WriteAllText(caFile, UpdateWebsite.Certificate);
			try
			{
				CURLStringReceiver text = new CURLStringReceiver();
				if (!Download(url, caFile, text.CurlWriteCallback))
				{
					return 1;
				}
				Console.WriteLine(text.Data);

				CURLDataReceiver data = new CURLDataReceiver();
				if (!Download(url, caFile, data.CurlWriteCallback))
				{
					return 1;
				}
				Console.WriteLine(data.Data.Count + " bytes");

				using (CURLFileReceiver file = new CURLFileReceiver(filePath))
				{
					if (!Download(url, caFile, file.CurlWriteCallback))
					{
						return 1;
					}
				}
				Console.WriteLine(Path.GetFullPath(filePath) + ": " + new FileInfo(filePath).Length + " bytes");
				return 0;
			}
			finally
			{
				File.Delete(caFile);
			}
		}

		/// <summary>
		/// One transfer of url into write; prints libcurl's message to standard error when it fails.
		/// </summary>
		private static bool Download(string url, string caFile, WriteFunction write)
		{
			IntPtr curl = curl_easy_init();
			curl_easy_setopt(curl, CURLOPT_URL, url);
			curl_easy_setopt(curl, CURLOPT_CAINFO, caFile);
			curl_easy_setopt(curl, CURLOPT_WRITEFUNCTION, write);
			int code = curl_easy_perform(curl);
			// libcurl holds only a pointer to the delegate, so it must live until the transfer ends.
			GC.KeepAlive(write);
			curl_easy_cleanup(curl);
			if (code != 0)
			{
				Console.Error.WriteLine(url + ": " + Marshal.PtrToStringAnsi(curl_easy_strerror(code)));
			}
			return code == 0;
		}
	}
}
