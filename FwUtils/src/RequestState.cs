using System;
using System.Net;
using System.IO;
using System.Reflection;
using log4net;

namespace FwUtils
{
	/// <summary>
	/// Implements the state object of the request.
	/// </summary>
	public class RequestState
	{
		//~ Constants ..........................................................

		/// <summary>
		/// Represents the default buffer size.
		/// </summary>
		private const int BufferSize = 1024;


		//~ Instance Fields ....................................................

		/// <summary>
		/// Stores the WebRequest.
		/// </summary>
		public WebRequest Request;

		/// <summary>
		/// Stores the WebResponse.
		/// </summary>
		public WebResponse Response;

		/// <summary>
		/// Stores the ResponseStream.
		/// </summary>
		public Stream StreamResponse;

		/// <summary>
		/// Stores the Offset.
		/// </summary>
		public int Offset;

		/// <summary>
		/// Holds the download progress callback.
		/// </summary>
		public DownloadChangeProgress OnChange;

		/// <summary>
		/// Record error string.
		/// </summary>
		public string Error;

		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		//~ Constructors .......................................................

		/// <summary>
		/// Initializes a new instance of the <see cref="RequestState"/> class.
		/// </summary>
		/// <param name="size">Byte size of the Array.</param>
		/// <param name="downloadForm">The form that started the download.</param>
		public RequestState(int size, Object downloadForm)
		{
			DownloadForm = downloadForm;
			// BufferRead is a fixed 1024-byte chunk buffer, while AllBufferRead is sized once from
			// the constructor argument and never grows.
			BufferRead = new byte[BufferSize];
			AllBufferRead = new byte[size];
			Request = null;
			StreamResponse = null;
			// Error starts empty rather than null, so an empty string means no error has been
			// recorded.
			Error = string.Empty;

		} // RequestState constructor

		/// <summary>
		/// Copies the data into the complete buffer.
		/// </summary>
		/// <param name="data">data</param>
		/// <param name="length">length</param>
		public void CopyData(byte[] data, int length)
		{
			try
			{
				// Offset is the write position in AllBufferRead and advances only after a
				// successful copy. If Offset plus length exceeds the size given to the
				// constructor, Array.Copy throws and nothing is copied.
				Array.Copy(data, 0, AllBufferRead, Offset, length);
				Offset += length;
			}
			catch (Exception e)
			{
				log.Error(e);
				// The message is kept in Error for the caller before the exception is rethrown, so
				// a failed copy is both logged and propagated.
				Error = e.Message;
				throw;
			}


		}

		//~ Properties .........................................................

		/// <summary>
		/// Gets the buffer read.
		/// </summary>
		/// <value>The buffer read.</value>
		public byte[] BufferRead { get; }

		/// <summary>
		/// Get BufferAllRead.
		/// </summary>
		public byte[] AllBufferRead { get; }

		public Object DownloadForm { get; }
	} // RequestState class
}
