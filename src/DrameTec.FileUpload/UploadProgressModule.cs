using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Collections;
using System.IO;
using System.Security.Cryptography;

//config file
using System.Web.Configuration;
using System.Configuration;

using System.Reflection;


namespace DrameTec.FileUpload
{
	/// <summary>
	/// This module is using for adding Ajax Upload Progress possibilities to FileUpload
	/// </summary>
	public class UploadProgressModule : IHttpModule
	{
		/// <summary>
		/// Per-request state is kept in instance fields. Each HttpApplication, and so each module
		/// instance, serves one request at a time.
		/// </summary>
		private bool needWait = true;
		//use Session var name for Module ajax requests
		private const string sessionPropertyName = "DrameTecFileUploadSessionId";
		/// <summary>
		/// Prefix of a multipart boundary line.
		/// </summary>
		private const string separatorPrefix = "-----";

		#region keys

		//keys container
		private class Keys : CollectionBase
		{
			/// <summary>
			/// Add actual key
			/// </summary>
			/// <param name="i">Value</param>
			/// <returns>Index</returns>
			public int Add(Key i)
			{
				return this.List.Add(i);
			}
			/// <summary>
			/// Remove   key
			/// </summary>
			/// <param name="i">Index</param>
			public void Remove(int i)
			{

				this.List.RemoveAt(i);

			}
			/// <summary>
			/// Get specifed key
			/// </summary>
			public Key this[int index]
			{
				get
				{
					return (Key)this.List[index];

				}
			}
		}
		private class Key
		{

			/// <summary>
			/// GUID for Session var
			/// </summary>
			private string _value;
			/// <summary>
			/// Time when key was generated
			/// </summary>
			private DateTime _time;
			/// <summary>
			/// PArams for upload control
			/// </summary>
			private AllowedFileFormats _afs;
			/// <summary>
			/// Total size of all uploaded files
			/// </summary>
			private long _TotalSize = 0;
			/// <summary>
			/// Uploaded length
			/// </summary>
			private long _CurrentSize = 0;
			/// <summary>
			/// List of uploaded files
			/// </summary>
			private string _UploadedList = "";
			private string _CurrentFileName = "";
			private string _CurrentFileHeader = "";
			private string _CurrentException = "";
			//lock state
			private string _Blocker = "";
			private string _Poller = "";
			//files counter
			private int _CurrentFileNumber = 0;

			public Key(string val, DateTime time, AllowedFileFormats afs)
			{
				this.Value = val;
				this.Time = time;
				this.Afs = afs;
			}

			public string Value
			{
				get { return _value; }
				set { _value = value; }
			}
			public DateTime Time
			{
				get { return _time; }
				set { _time = value; }
			}
			public AllowedFileFormats Afs
			{
				get { return _afs; }
				set { _afs = value; }
			}

			public string UploadedList
			{
				get { return _UploadedList; }
				set { _UploadedList = value; }
			}
			public long TotalSize
			{
				get { return _TotalSize; }
				set { _TotalSize = value; }
			}
			public long CurrentSize
			{
				get { return _CurrentSize; }
				set { _CurrentSize = value; }
			}
			public string Blocker
			{
				get { return _Blocker; }
				set { _Blocker = value; }
			}
			public string Poller
			{
				get { return _Poller; }
				set { _Poller = value; }
			}
			public string CurrentFileName
			{
				get { return _CurrentFileName; }
				set { _CurrentFileName = value; }
			}
			public string CurrentFileHeader
			{
				get { return _CurrentFileHeader; }
				set { _CurrentFileHeader = value; }
			}
			public string CurrentException
			{
				get { return _CurrentException; }
				set { _CurrentException = value; }
			}
			public int CurrentFileNumber
			{
				get { return _CurrentFileNumber; }
				set { _CurrentFileNumber = value; }
			}
		}
		//lock object
		private static object KeysLock = new object();
		//key generator
		private static readonly RandomNumberGenerator KeyGenerator = RandomNumberGenerator.Create();
		//static keys object
		private static Keys p_keys = null;
		//access to keys container
		private static Keys _keys
		{
			get
			{
				// Not locked itself; every caller already holds KeysLock. That lock is reentrant,
				// so getters that call getKey under it do not deadlock.
				if (p_keys == null)
				{
					p_keys = new Keys();
				}
				return p_keys;
			}
		}
		//remove expired keys
		private static void checkOldKeys()
		{
			// The scan restarts after each removal because RemoveAt shifts later entries down.
			// Keys older than two hours are dropped. This runs only when a new key is issued.
			bool cont = true;
			int i;
			lock (KeysLock)
			{
				while (cont)
				{
					cont = false;
					for (i = 0; i < _keys.Count; i++)
					{
						if (DateTime.Compare(DateTime.Now, _keys[i].Time.AddHours(2)) > 0)
						{
							//removing old
							cont = true;
							_keys.Remove(i);
							break;
						}

					}
				}
			}


		}
		/// <summary>
		/// Generate and store a key for progress bar
		/// </summary>
		public static string GetAccessKey(AllowedFileFormats afs)
		{
			string ret = "";
			bool cont = true;
			lock (KeysLock)
			{
				checkOldKeys();
				while (cont)
				{
					byte[] random = new byte[4];
					KeyGenerator.GetBytes(random);
					// Masking the sign bit gives a value from 0 to 2147483647, sent as a decimal
					// string. A value already in use is drawn again.
					ret = (BitConverter.ToInt32(random, 0) & int.MaxValue).ToString();
					cont = false;
					//search if already using
					for (int i = 0; i < _keys.Count; i++)
					{
						if (_keys[i].Value == ret)
						{
							cont = true;
							break;
						}
					}
				}
				_keys.Add(new Key(ret, DateTime.Now, afs));//storing new key
			}
			return ret;
		}


		//get allowed file format list
		private static AllowedFileFormats getAllowedFileFormats(string key)
		{
			AllowedFileFormats afs = null;
			int i;
			lock (KeysLock)
			{
				for (i = 0; i < _keys.Count; i++)
				{
					if (_keys[i].Value == key)
					{
						afs = _keys[i].Afs;
						break;
					}
				}
			}
			return afs;
		}
		//check key
		private static bool checkKey(string key)
		{
			bool ret = false;
			int i;
			lock (KeysLock)
			{
				for (i = 0; i < _keys.Count; i++)
				{
					if (_keys[i].Value == key)
					{
						ret = true;
						break;
					}
				}
			}
			return ret;
		}
		//get key
		private static Key getKey(string key)
		{
			Key ret = null;
			int i;
			lock (KeysLock)
			{
				for (i = 0; i < _keys.Count; i++)
				{
					if (_keys[i].Value == key)
					{
						ret = _keys[i];
						break;
					}
				}
			}
			return ret;
		}
		//remove key
		private static void removeKey(string key)
		{
			int i;
			lock (KeysLock)
			{
				for (i = 0; i < _keys.Count; i++)
				{
					if (_keys[i].Value == key)
					{
						//removing old
						_keys.Remove(i);
						break;
					}
				}
			}
		}
		/// <summary>
		///  Get list of uploded files on current response key
		/// </summary>
		private string UploadedList
		{
			get { return currentKey.UploadedList; }
			set { currentKey.UploadedList = value; }
		}
		/// <summary>
		/// Get content of html page with list of uploaded files
		/// </summary>
		/// <param name="guid">Response key</param>
		/// <returns>Html list of files</returns>
		public static string GetUploadedList(string guid)
		{
			string ret = "";
			lock (KeysLock)
			{
				Key k = getKey(guid);
				if (k != null)
				{
					ret = k.UploadedList;
				}
			}
			return ret;
		}
		/// <summary>
		/// Total size of uploaded message
		/// </summary>
		private long TotalSize
		{
			set { this.currentKey.TotalSize = value; }
		}
		/// <summary>
		/// Get total size of uploaded message
		/// </summary>
		/// <param name="guid">Response key</param>
		/// <returns>Total size</returns>
		public static long GetTotalSize(string guid)
		{
			long ret = 0;
			lock (KeysLock)
			{
				Key k = getKey(guid);
				if (k != null)
				{
					ret = k.TotalSize;
				}
			}
			return ret;
		}
		/// <summary>
		/// Total uploaded content size
		/// </summary>
		private long CurrentSize
		{
			set { currentKey.CurrentSize = value; }
		}
		/// <summary>
		/// Get Total uploaded content size
		/// </summary>
		/// <param name="guid">Response key</param>
		/// <returns>Total uploaded content</returns>
		public static long GetCurrentSize(string guid)
		{
			long ret = 0;
			lock (KeysLock)
			{
				Key k = getKey(guid);
				if (k != null)
				{
					ret = k.CurrentSize;
				}
			}
			return ret;
		}

		/// <summary>
		/// Get blocker state
		/// </summary>
		/// <param name="guid">Response key</param>
		/// <returns>blocker state</returns>
		public static string GetBlocker(string guid)
		{
			string ret = "";
			lock (KeysLock)
			{
				Key k = getKey(guid);
				if (k != null)
				{
					ret = k.Blocker;
				}
			}
			return ret;
		}
		/// <summary>
		/// Setting blocker for pause
		/// </summary>
		/// <param name="guid">Response key</param>
		/// <param name="val">blocker state</param>
		public static void SetBlocker(string guid, string val)
		{
			lock (KeysLock)
			{
				Key k = getKey(guid);
				if (k != null)
				{
					k.Blocker = val;
				}
			}
		}
		/// <summary>
		/// Get poller
		/// </summary>
		/// <param name="guid">Response key</param>
		/// <returns>is in poller mode</returns>
		public static object GetPoller(string guid)
		{
			string ret = "";

			lock (KeysLock)
			{
				Key k = getKey(guid);
				if (k != null)
				{
					ret = k.Poller;
				}
			}
			return ret;
		}
		/// <summary>
		/// Setting poller status
		/// </summary>
		/// <param name="guid">response key</param>
		/// <param name="val">status</param>
		public static void SetPoller(string guid, string val)
		{
			lock (KeysLock)
			{
				Key k = getKey(guid);
				if (k != null)
				{
					k.Poller = val;
				}
			}
		}
		/// <summary>
		/// Get file name of current file
		/// </summary>
		private string CurrentFileName
		{
			get { return currentKey.CurrentFileName; }
			set { currentKey.CurrentFileName = value; }
		}
		/// <summary>
		/// Get file name of current file
		/// </summary>
		/// <param name="guid">Response key</param>
		/// <returns>file name</returns>
		public static string GetCurrentFileName(string guid)
		{
			string ret = "";
			lock (KeysLock)
			{
				Key k = getKey(guid);
				if (k != null)
				{
					ret = k.CurrentFileName;
				}
			}
			return ret;
		}
		/// <summary>
		/// Get header of current file
		/// </summary>
		private string CurrentFileHeader
		{
			get { return currentKey.CurrentFileHeader; }
			set { currentKey.CurrentFileHeader = value; }
		}
		/// <summary>
		/// Get current file header
		/// </summary>
		/// <param name="guid">Response key</param>
		/// <returns>file header</returns>
		public static string GetCurrentFileHeader(string guid)
		{
			string ret = "";
			lock (KeysLock)
			{
				Key k = getKey(guid);
				if (k != null)
				{
					ret = k.CurrentFileHeader;
				}
			}
			return ret;
		}
		/// <summary>
		/// Get Exception message if some limits exceeded
		/// </summary>
		private string CurrentException
		{
			get { return this.currentKey.CurrentException; }
			set { this.currentKey.CurrentException = value; }
		}
		/// <summary>
		/// Get Exception message if some limits exceeded
		/// </summary>
		/// <param name="guid">Response key</param>
		/// <returns>exceptions</returns>
		public static string GetCurrentException(string guid)
		{
			string ret = "";
			lock (KeysLock)
			{
				Key k = getKey(guid);
				if (k != null)
				{
					ret = k.CurrentException;
				}
			}
			return ret;
		}
		/// <summary>
		/// Set Number of current file
		/// </summary>
		private int CurrentFileNumber
		{
			set { currentKey.CurrentFileNumber = value; }
		}
		/// <summary>
		/// Get Number of current file
		/// </summary>
		/// <param name="guid">Response key</param>
		/// <returns>file number</returns>
		public static int GetCurrentFileNumber(string guid)
		{
			int ret = 0;
			lock (KeysLock)
			{
				Key k = getKey(guid);
				if (k != null)
				{
					ret = k.CurrentFileNumber;
				}
			}
			return ret;
		}
		#endregion
		/// <summary>
		/// Check request to the page
		/// </summary>
		/// <param name="httpContext">Current HTTP context</param>
		/// <returns>Bool</returns>
		private bool IsUploadPages(HttpContext httpContext)
		{
			if (Modules.ExpiredLast())
				return false;

			// Only POSTs carrying a non-empty key in the query string are parsed; everything else
			// passes through.
			if (httpContext.Request.HttpMethod == "POST")//send method
				if (httpContext.Request.QueryString[sessionPropertyName] != null)//and session var key
					if (httpContext.Request.QueryString[sessionPropertyName].Length > 0)//and session var key length > 0
						return true;
			return false;

		}


		#region IHttpModule Members
		/// <summary>
		/// Init http handler
		/// </summary>
		/// <param name="app">Current http application</param>
		public void Init(HttpApplication app)
		{
			app.BeginRequest += new EventHandler(context_BeginRequest);
			app.Error += new EventHandler(context_Error);
			app.EndRequest += new EventHandler(context_EndRequest);
		}
		//current request key entry
		private Key currentKey;
		//buffer content for analysing
		private byte[] byteHeader;
		//params for uploading control
		private AllowedFileFormats AllowedFiles;
		//mark opera
		private bool isOpera;
		/// <summary>
		/// BeginRequest handler
		/// </summary>
		/// <param name="sender">HttpApplication</param>
		/// <param name="e">Event</param>
		private void context_BeginRequest(Object sender, EventArgs e)
		{

			HttpApplication app = (HttpApplication)sender;

			if (IsUploadPages(app.Context))
			{
				//storing request
				HttpContext context = app.Context;

				string guid = app.Context.Request.QueryString[sessionPropertyName];//var key from ajax request

				//store mark of persistent connection, to wait or not depending on it.
				needWait = checkKey(guid);
				// An unknown or expired key still has its body parsed, under a fresh key with no
				// format list. No poller is waited for unless one shows up.
				if (!needWait)
				{
					guid = GetAccessKey(null);
				}
				currentKey = getKey(guid);

				if (context.Request.QueryString["opera"] != null)//opera mark
					if (context.Request.QueryString["opera"].Length > 0)//and opera mark length > 0
						isOpera = true;

				// The blocker starts at "0" so that waitRequest blocks until the progress handler
				// changes it.
				SetBlocker(guid, "0");//unlock files wait
				SetPoller(guid, "0");//mark autoreponce connection status

				TotalSize = context.Request.ContentLength;//storing total size of message
				CurrentSize = 0;//storing uploaded size
				CurrentFileName = string.Empty;//removing filename
				CurrentFileHeader = string.Empty;//removing header
				CurrentFileNumber = 0;//file counter
				CurrentException = string.Empty;//removing exceptions
				UploadedList = string.Empty;//removing uploaded files list

				AllowedFiles = getAllowedFileFormats(guid);//get file format list


				int CurrentFileIndex = -1;//default upload file index

				HttpWorkerRequest wr = GetWorkerRequest(context);

				long foundAllContentLength = 0;
				long haveAllReadLength = 0;
				long separatorStart = -1;

				// With an empty body nothing is read, and the key is left to the two-hour expiry.
				if (app.Context.Request.ContentLength > 0)
				{
					#region reading
					//all content memory stream
					MemoryStream ms = new MemoryStream(app.Context.Request.ContentLength);
					//all content copy
					byte[] contentBuffer = new byte[app.Context.Request.ContentLength];

					// The runtime may have preloaded part or all of the body. The rest is read in
					// chunks of at most 1024 bytes.
					byte[] chunk;
					//readed buffer
					chunk = wr.GetPreloadedEntityBody();

					//currently readed count
					long numBytes = 0;
					//currently network read count
					long readBytes = 0;

					//buffer size
					int NetworkBytesNeeded = 1024;

					if (chunk != null)
					{
						//first readed content
						ms.Write(chunk, 0, chunk.Length);
						Array.Copy(chunk, 0, contentBuffer, 0, chunk.Length);
						numBytes = chunk.Length;
						foundAllContentLength = chunk.Length;
						haveAllReadLength = chunk.Length;
					}

					string foundSeparator = null;
					long separatorIndex = 0;

					long cLength;

					long lastEndBlankLine = -1;
					long deleteFrom = -1;
					long lastFileLength = -1;

					// When the whole body came preloaded, the loop below does not run, so it is
					// parsed once here. Otherwise the preloaded bytes are parsed together with the
					// first chunk read.
					if (foundAllContentLength == app.Context.Request.ContentLength)//all content is already preloaded
					{
						if (foundSeparator == null)//not found last separator
						{
							//search last separator, next to current content offset length
							separatorIndex = searchSeparator(separatorPrefix, contentBuffer, 0, numBytes, out foundSeparator, out separatorStart);
						}

						if (foundSeparator != null)//we found something
						{
							string foundfileName = null;
							long searchFile = searchFileName(app.Context, foundSeparator, contentBuffer, separatorIndex, numBytes - separatorIndex, out foundfileName, out separatorStart);
							// Runs while another part header is found, or while a separator is
							// found whose headers are not complete yet. The latter case closes the
							// current file and stops.
							while (searchFile > 0 || separatorStart >= 0)
							{
								if (searchFile > 0)
								{
									separatorIndex = searchFile;
									bool newFound = false;
									if (foundfileName != null)
									{
										if (foundfileName.Length > 0)
										{

											newFound = true;
											if (CurrentFileName != string.Empty)
											{
												//i have uploadded previus file
												long check = 0;
												if (lastEndBlankLine >= 0)
												{
													//close previus header
													cLength = separatorStart + haveAllReadLength - numBytes - lastEndBlankLine - 2;
													lastFileLength = cLength;

													check = checkFileLength(CurrentFileName, cLength);

													if (check != 0)//abort
													{
														CurrentSize = separatorStart;
														stopRequest(guid, CurrentFileName, check, lastFileLength);
														// On rejection the part is cut from the stream.
														// Everything from the CRLF before its own separator
														// line up to the next separator is replaced by one
														// CRLF, and the rest of the window is written after
														// it.
														ms.Position = deleteFrom;
														ms.Write(new byte[2] { 13, 10 }, 0, 2);
														ms.Write(contentBuffer, (int) separatorStart, (int) (numBytes - separatorStart));
														// Lowers the position by the number of bytes cut.
														// This keeps haveAllReadLength equal to the end of
														// the rewritten stream, so later window-to-stream
														// offsets stay correct.
														haveAllReadLength -= separatorStart + haveAllReadLength - numBytes - deleteFrom - 2;

													}
													lastEndBlankLine = -1;

													deleteFrom = -1;
												}
												//next
												if (UploadedList == string.Empty)
												{
													UploadedList = CurrentFileName;
												}
												else
												{
													// Entries are joined by the two characters backslash
													// and n, not by a newline. Each entry is
													// "name/length", with "/code" appended when
													// rejected. Example: a.txt/1000, then b.exe/5000/-2.
													UploadedList = UploadedList + "\\n" + CurrentFileName;
												}
												//file length


												if (lastFileLength >= 0)
												{
													UploadedList = UploadedList + "/" + lastFileLength.ToString();
													lastFileLength = -1;
												}

												if (check != 0)
												{
													UploadedList = UploadedList + "/" + check.ToString();
												}

											}


											CurrentFileName = getFileName(foundfileName);
											CurrentFileIndex++;
											CurrentFileNumber = CurrentFileIndex;
											// Stream position where this file's data starts, just
											// past the blank line after its part headers.
											lastEndBlankLine = searchFile + haveAllReadLength - numBytes;
											// Stream position of the CRLF in front of this part's
											// separator line; a cut on rejection starts here.
											deleteFrom = separatorStart + haveAllReadLength - numBytes - 2;
										}


									}
									// A part without a file name (an ordinary field or an empty
									// file input) ends the current file at its separator.
									if (!newFound && lastEndBlankLine >= 0)
									{
										//found end of file blank
										cLength = separatorStart + haveAllReadLength - numBytes - lastEndBlankLine - 2;
										lastFileLength = cLength;

										long check = checkFileLength(CurrentFileName, cLength);

										if (check != 0)//abort
										{
											CurrentSize = separatorStart;
											stopRequest(guid, CurrentFileName, check, lastFileLength);
											ms.Position = deleteFrom;
											ms.Write(new byte[2] { 13, 10 }, 0, 2);
											ms.Write(contentBuffer, (int) separatorStart, (int) (numBytes - separatorStart));
											haveAllReadLength -= separatorStart + haveAllReadLength - numBytes - deleteFrom - 2;

										}
										if (CurrentFileName != string.Empty)
										{
											//next
											if (UploadedList == string.Empty)
											{
												UploadedList = CurrentFileName;
											}
											else
											{
												UploadedList = UploadedList + "\\n" + CurrentFileName;
											}
											//file length
											if (lastFileLength >= 0)
											{
												UploadedList = UploadedList + "/" + lastFileLength.ToString();
												lastFileLength = -1;
											}

											if (check != 0)
											{
												UploadedList = UploadedList + "/" + check.ToString();
											}

											CurrentFileName = string.Empty;
										}
										lastEndBlankLine = -1;

										deleteFrom = -1;


									}

									foundfileName = null;
									searchFile = searchFileName(app.Context, foundSeparator, contentBuffer, separatorIndex, numBytes - separatorIndex, out foundfileName, out separatorStart);
								}
								else
								{
									if (lastEndBlankLine < 0)
									{
										break;
									}
									//found end of file blank
									cLength = separatorStart + haveAllReadLength - numBytes - lastEndBlankLine - 2;
									lastFileLength = cLength;


									long check = checkFileLength(CurrentFileName, cLength);

									if (check != 0)//abort
									{
										CurrentSize = separatorStart;
										stopRequest(guid, CurrentFileName, check, lastFileLength);
										ms.Position = deleteFrom;
										ms.Write(new byte[2] { 13, 10 }, 0, 2);
										ms.Write(contentBuffer, (int) separatorStart, (int) (numBytes - separatorStart));
										haveAllReadLength -= separatorStart + haveAllReadLength - numBytes - deleteFrom - 2;

									}
									if (CurrentFileName != string.Empty)
									{
										//next
										if (UploadedList == string.Empty)
										{
											UploadedList = CurrentFileName;
										}
										else
										{
											UploadedList = UploadedList + "\\n" + CurrentFileName;
										}
										//file length
										if (lastFileLength >= 0)
										{
											UploadedList = UploadedList + "/" + lastFileLength.ToString();
											lastFileLength = -1;
										}

										if (check != 0)
										{
											UploadedList = UploadedList + "/" + check.ToString();
										}

										CurrentFileName = string.Empty;
									}
									lastEndBlankLine = -1;

									deleteFrom = -1;
									break;
								}
							}
						}

						CurrentSize = foundAllContentLength;
					}

					while (foundAllContentLength < app.Context.Request.ContentLength)//while i have not readed  all content
					{
						//get the cursor substring (do not need all file content length)

						if (foundAllContentLength + NetworkBytesNeeded > app.Context.Request.ContentLength)//protect from over read
						{
							NetworkBytesNeeded = (int) (app.Context.Request.ContentLength - foundAllContentLength);
						}
						chunk = new byte[NetworkBytesNeeded];
						readBytes = wr.ReadEntityBody(chunk, NetworkBytesNeeded);

						if (readBytes > 0)//we have some data
						{
							//copy to temporary variable
							Array.Copy(chunk, 0, contentBuffer, numBytes, readBytes);

							//update all content length
							numBytes += readBytes;
							foundAllContentLength += readBytes;
							haveAllReadLength += readBytes;

							//write readed data to virtual stream
							ms.Write(chunk, 0, (int) readBytes);

							if (foundSeparator == null)//not found last separator
							{
								separatorIndex = searchSeparator(separatorPrefix, contentBuffer, 0, numBytes, out foundSeparator, out separatorStart);
							}

							if (foundSeparator != null)//we found something
							{
								string foundfileName = null;
								long searchFile = searchFileName(app.Context, foundSeparator, contentBuffer, separatorIndex, numBytes - separatorIndex, out foundfileName, out separatorStart);
								while (searchFile > 0 || separatorStart >= 0)
								{
									if (searchFile > 0)
									{
										separatorIndex = searchFile;
										bool newFound = false;
										if (foundfileName != null)
										{
											if (foundfileName.Length > 0)
											{

												newFound = true;
												if (CurrentFileName != string.Empty)
												{
													//i have uploadded previus file
													long check = 0;
													if (lastEndBlankLine >= 0)
													{

														//close previus header
														cLength = separatorStart + haveAllReadLength - numBytes - lastEndBlankLine - 2;
														lastFileLength = cLength;

														check = checkFileLength(CurrentFileName, cLength);

														if (check != 0)//abort
														{
															stopRequest(guid, CurrentFileName, check, lastFileLength);
															ms.Position = deleteFrom;
															ms.Write(new byte[2] { 13, 10 }, 0, 2);

															ms.Write(contentBuffer, (int) separatorStart, (int) (numBytes - separatorStart));
															haveAllReadLength -= separatorStart + haveAllReadLength - numBytes - deleteFrom - 2;


														}
														lastEndBlankLine = -1;

														deleteFrom = -1;
													}
													//next
													if (UploadedList == string.Empty)
													{
														UploadedList = CurrentFileName;
													}
													else
													{
														UploadedList = UploadedList + "\\n" + CurrentFileName;
													}
													//file length


													if (lastFileLength >= 0)
													{
														UploadedList = UploadedList + "/" + lastFileLength.ToString();
														lastFileLength = -1;
													}

													if (check != 0)
													{
														UploadedList = UploadedList + "/" + check.ToString();
													}

												}

												lastEndBlankLine = searchFile + haveAllReadLength - numBytes;
												deleteFrom = separatorStart + haveAllReadLength - numBytes - 2;

												CurrentFileName = getFileName(foundfileName);
												CurrentFileIndex++;
												CurrentFileNumber = CurrentFileIndex;

											}


										}
										if (!newFound && lastEndBlankLine >= 0)
										{
											//found end of file blank
											cLength = separatorStart + haveAllReadLength - numBytes - lastEndBlankLine - 2;
											lastFileLength = cLength;

											long check = checkFileLength(CurrentFileName, cLength);

											if (check != 0)//abort
											{
												stopRequest(guid, CurrentFileName, check, lastFileLength);
												ms.Position = deleteFrom;
												ms.Write(new byte[2] { 13, 10 }, 0, 2);

												ms.Write(contentBuffer, (int) separatorStart, (int) (numBytes - separatorStart));
												haveAllReadLength -= separatorStart + haveAllReadLength - numBytes - deleteFrom - 2;

											}
											if (CurrentFileName != string.Empty)
											{
												//next
												if (UploadedList == string.Empty)
												{
													UploadedList = CurrentFileName;
												}
												else
												{
													UploadedList = UploadedList + "\\n" + CurrentFileName;
												}
												//file length
												if (lastFileLength >= 0)
												{
													UploadedList = UploadedList + "/" + lastFileLength.ToString();
													lastFileLength = -1;
												}

												if (check != 0)
												{
													UploadedList = UploadedList + "/" + check.ToString();
												}


												CurrentFileName = string.Empty;
											}
											lastEndBlankLine = -1;

											deleteFrom = -1;
										}
										foundfileName = null;
										searchFile = searchFileName(app.Context, foundSeparator, contentBuffer, separatorIndex, numBytes - separatorIndex, out foundfileName, out separatorStart);
									}
									else
									{
										if (lastEndBlankLine < 0)
										{
											break;
										}

										//found end of file blank
										cLength = separatorStart + haveAllReadLength - numBytes - lastEndBlankLine - 2;
										lastFileLength = cLength;

										long check = checkFileLength(CurrentFileName, cLength);

										if (check != 0)//abort
										{
											stopRequest(guid, CurrentFileName, check, lastFileLength);
											ms.Position = deleteFrom;
											ms.Write(new byte[2] { 13, 10 }, 0, 2);

											ms.Write(contentBuffer, (int) separatorStart, (int) (numBytes - separatorStart));
											haveAllReadLength -= separatorStart + haveAllReadLength - numBytes - deleteFrom - 2;
										}
										if (CurrentFileName != string.Empty)
										{
											//next
											if (UploadedList == string.Empty)
											{
												UploadedList = CurrentFileName;
											}
											else
											{
												UploadedList = UploadedList + "\\n" + CurrentFileName;
											}
											//file length
											if (lastFileLength >= 0)
											{
												UploadedList = UploadedList + "/" + lastFileLength.ToString();
												lastFileLength = -1;
											}

											if (check != 0)
											{
												UploadedList = UploadedList + "/" + check.ToString();
											}


											CurrentFileName = string.Empty;
										}

										lastEndBlankLine = -1;

										deleteFrom = -1;
										break;
									}
								}
							}

							//protect from over read out of readable content
							separatorIndex -= (numBytes - readBytes);
							// Clamped to 0 when the last match lay in the part of the window that
							// is being dropped.
							if (separatorIndex < 0)
								separatorIndex = 0;


							// The window keeps only the latest chunk. On the next read,
							// contentBuffer holds this chunk followed by the new one, so a
							// separator or header line split across two reads is still seen whole.
							Array.Copy(chunk, 0, contentBuffer, 0, readBytes);
							numBytes = readBytes;

							//update all content length
							CurrentSize = foundAllContentLength;
						}
						else//the client disconnected: the rest will never come
							throw new HttpException("The client disconnected during the upload");
					}
					#endregion

					// A file still open at the end runs to the end of the body.
					if (lastEndBlankLine >= 0)
					{
						//found end of file blank
						long last = app.Context.Request.ContentLength - lastEndBlankLine;
						lastEndBlankLine = -1;
						lastFileLength = last;
						long check = checkFileLength(CurrentFileName, last);

						// No cut is made here; the rejection is only reported.
						if (check != 0)//abort
						{
							stopRequest(guid, CurrentFileName, check, lastFileLength);

						}

					}

					if (CurrentFileName != string.Empty)
					{
						//next
						if (UploadedList == string.Empty)
						{
							UploadedList = CurrentFileName;
						}
						else
						{
							UploadedList = UploadedList + "\\n" + CurrentFileName;
						}
						//file length
						if (lastFileLength >= 0)
						{
							UploadedList = UploadedList + "/" + lastFileLength.ToString();
							lastFileLength = -1;
						}

					}

					// CurrentFileIndex starts at -1 and holds the index of the last file seen, so
					// after this step it equals the file count. Example: two files give index 1,
					// then 2.
					CurrentFileIndex++;
					CurrentFileNumber = CurrentFileIndex;
					if (CurrentFileIndex > 0)//only if uploadedd at least 1 file
					{
						waitRequest(guid);//Wait for progressbar Request
					}
					// After removal the static getters return their defaults ("" or 0) for this
					// key.
					removeKey(guid);//removing key


					//replace post data
					ms.SetLength(ms.Position);//a cut file may leave its bytes behind the end
					ms.Position = 0;
					byte[] textParts = new byte[ms.Length];
					ms.Read(textParts, 0, (int) ms.Length);

					//store readed bytes

					PushRequestToIIS(wr, textParts);
					ms.Dispose();

				}



			}
		}
		/// <summary>
		/// EndRequest handler
		/// </summary>
		/// <param name="sender">HttpApplication</param>
		/// <param name="e">Event</param>
		private void context_EndRequest(Object sender, EventArgs e)
		{
		}
		/// <summary>
		/// Error handler
		/// </summary>
		/// <param name="sender">HttpApplication</param>
		/// <param name="e">Event</param>
		private void context_Error(Object sender, EventArgs e)
		{
			// The HttpException thrown on disconnect reaches this handler. Dropping the key here
			// keeps it from lingering until the two-hour expiry.
			HttpApplication app = (HttpApplication)sender;
			if (IsUploadPages(app.Context))
			{
				string guid = app.Context.Request.QueryString[sessionPropertyName];
				if (checkKey(guid))
				{
					removeKey(guid);
				}
			}
		}

		/// <summary>
		/// clear
		/// </summary>
		public void Dispose()
		{
		}


		#endregion
		//strip path from file name
		private string getFileName(string fileName)
		{
			// Keeps what follows the last slash or backslash, so client paths are dropped.
			// Example: "C:\docs\a.txt" gives "a.txt".
			Regex pattern = new Regex(@"(?:[^\\/]+[\\/])*(\S+)", RegexOptions.Compiled);
			string ret = pattern.Replace(fileName, "$1");
			return ret;
		}
		/// <param name="httpContext">Current HTTP context</param>
		/// <param name="separator">Req separator</param>
		/// <param name="data">Readed content</param>
		/// <param name="from">Start index of search</param>
		/// <param name="length">Length to search in</param>
		/// <param name="found">Decoded file name</param>
		/// <param name="separatorStarted">Separator location away from content start</param>
		/// <returns>File location away from content start</returns>
		private long searchFileName(HttpContext httpContext, string separator, byte[] data, long from, long length, out string found, out long separatorStarted)
		{
			string readedSeparator = null;
			// The full boundary line found first is the pattern. The closing delimiter starts with
			// the same text, so it also matches and ends the last file.
			long readedFrom = searchSeparator(separator, data, from, length, out readedSeparator, out separatorStarted);
			long ret = -1;
			if (readedFrom > 0)
			{
				long plusFrom = readedFrom;
				long plusLength = length - (readedFrom - from);
				// Find the next CRLF.
				long endOfLine = searchCrLf(data, plusFrom, plusLength);
				if (endOfLine > 2)
				{
					ret = endOfLine;
					string headerb = "";
					// Bytes are widened one to one into chars, so indexes in headerb equal byte
					// offsets from plusFrom; the filename copy below relies on this.
					for (long i = plusFrom; i < ret - 2; i++)
					{
						headerb += (char) data[i];
					}
					int nameIndex = headerb.IndexOf("filename=\"");
					if (nameIndex >= 0)
					{
						string tempf = headerb.Substring(nameIndex + "filename=\"".Length);
						int quoteIndex = tempf.IndexOf("\"");
						string sfileName = tempf.Substring(0, quoteIndex);
						// A file field sent with no file selected. Returns after the
						// Content-Disposition line with an empty name, which the caller does not
						// count as a new file.
						if (sfileName.Length == 0)
						{
							found = "";
							return ret;//type not resedved
						}
						byte[] fileb = new byte[sfileName.Length];
						Array.Copy(data, plusFrom + nameIndex + "filename=\"".Length, fileb, 0, sfileName.Length);
						// Only the filename bytes are decoded with the request encoding, so names
						// in multibyte encodings come out whole.
						Decoder decoder = httpContext.Request.ContentEncoding.GetDecoder();
						char[] chars = new char[decoder.GetCharCount(fileb, 0, fileb.Length)];
						decoder.GetChars(fileb, 0, fileb.Length, chars, 0);
						found = new String(chars);
						readedFrom = ret;
						plusFrom = readedFrom;
						plusLength = length - (readedFrom - from);
						// Skips the next two lines, the part's Content-Type and the blank line.
						// The result is the offset where file data starts. If either line is not
						// yet in the buffer, -1 is returned.
						endOfLine = searchCrLf(data, plusFrom, plusLength);
						if (endOfLine > 2)
						{
							ret = endOfLine;
							readedFrom = ret;
							plusFrom = readedFrom;
							plusLength = length - (readedFrom - from);
							endOfLine = searchCrLf(data, plusFrom, plusLength);
							if (endOfLine > 2)
							{
								ret = endOfLine;
								return ret;
							}

							else
							{
								ret = -1;
							}
						}
						else
						{
							ret = -1;
						}



					}

				}
				else
				{
					ret = -1;
				}


			}
			// Ordinary form fields have no filename. They come back with found null but a positive
			// offset, which the caller uses to close the previous file.
			found = null;
			return ret;
		}
		/// <param name="separator">Req separator</param>
		/// <param name="data">Readed content</param>
		/// <param name="from">Start index of search</param>
		/// <param name="length">Length to search in</param>
		/// <param name="found">Found separator line</param>
		/// <param name="separatorStarted">Separator location away from content start</param>
		/// <returns>End of the last examined line</returns>
		private long searchSeparator(string separator, byte[] data, long from, long length, out string found, out long separatorStarted)
		{
			long plusFrom = from;
			long plusLength = length;
			long ret = -1;
			separatorStarted = -1;
			found = null;
			while (true)
			{
				long endOfLine = searchCrLf(data, plusFrom, plusLength);
				// No complete line remains in the range. The result is the end of the last full
				// line examined, or -1 if there was none.
				if (endOfLine < 2)
				{
					break;
				}
				ret = endOfLine;
				string header = "";
				for (long i = plusFrom; i < ret - 2; i++)
				{
					header += (char) data[i];
				}
				// Any line beginning with the prefix counts as a separator. The first one in the
				// body becomes the boundary used for all later parts.
				if (header.IndexOf(separator) == 0)
				{
					separatorStarted = plusFrom;
					found = header;
					if (byteHeader != null)
						break;

					//save pattern
					byteHeader = new byte[header.Length];
					Array.Copy(data, plusFrom, byteHeader, 0, header.Length);

					break;
				}

				plusLength -= (ret - plusFrom);
				plusFrom = ret;
			}
			return ret;
		}
		/// <summary>
		/// Search /r/n
		/// </summary>
		/// <param name="data">Readed content</param>
		/// <param name="offset">Start index of search</param>
		/// <param name="availLength">Length to search in</param>
		/// <returns>Index of edn of string</returns>
		private long searchCrLf(byte[] data, long offset, long availLength)
		{
			for (long cursor = 0; cursor < availLength; cursor++)
			{
				if (data[offset + cursor] == 13)//be
				{
					// A CR as the last byte of the range is not matched, so a CRLF split across
					// the range end is found only once more data is present.
					if (cursor + 1 < availLength)
						if (data[offset + 1 + cursor] == 10)//end
						{
							// The index just past the LF, not the index of the CR.
							return offset + cursor + 2;
						}
				}
			}
			return -1;
		}
		/// <summary>
		/// get worker request from the context
		/// </summary>
		/// <param name="context">Current HttpContext</param>
		/// <returns>Worker request</returns>
		private HttpWorkerRequest GetWorkerRequest(System.Web.HttpContext context)
		{
			IServiceProvider iServiceProvider = (IServiceProvider) context;

			HttpWorkerRequest wr = iServiceProvider.GetService(typeof(HttpWorkerRequest)) as HttpWorkerRequest;

			return wr;
		}


		/// <summary>
		/// Call when to stop request
		/// </summary>
		/// <param name="guid">Response key</param>
		/// <param name="filename">Small file name</param>
		/// <param name="size">Allowed file size</param>
		/// <param name="currentLength">file size</param>
		private void stopRequest(string guid, string filename, long size, long currentLength)
		{
			// Published as "name/length/limit" only while the wait lasts, so the poller can read
			// it. Cleared afterwards.
			CurrentException = filename + "/" + currentLength.ToString() + "/" + size.ToString();//number + exception
			waitRequest(guid);
			CurrentException = "";
		}

		/// <summary>
		/// Wait for progressbar Request
		/// </summary>
		/// <param name="guid">Response key</param>
		private void waitRequest(string guid)
		{
			//wait for progress bar connection befor close connection if this handler is enabled
			bool enabled = false;
			try
			{
				// Waiting happens only when the progress handler is registered in web.config. If
				// the configuration cannot be read, the wait is done anyway.
				Configuration webConfig = WebConfigurationManager.OpenWebConfiguration("/");
				SystemWebSectionGroup systemWebSectionGroup = (SystemWebSectionGroup) webConfig.GetSectionGroup("system.web");
				HttpHandlersSection section = systemWebSectionGroup.HttpHandlers;
				for (int i = 0; i < section.Handlers.Count; i++)
				{
					if (section.Handlers[i].Path.ToLower() == "drametec.uploadprogresshandler.aspx")
					{
						enabled = true;
						break;
					}
				}


			}
			catch
			{
				enabled = true;
			}
			if (!needWait)
			{

				// A client that has polled turns waiting on for this request, even when it came
				// without a known key.
				if (GetPoller(guid).ToString() == "1")
				{
					this.needWait = true;
				}
			}
			if (enabled && needWait)
			{
				// Opera clients are waited for only once they have polled.
				if (!isOpera || GetPoller(guid).ToString() == "1")
				{
					//wait answer from poller
					DateTime deadline = DateTime.Now.AddSeconds(60);
					// Blocks the request thread until the progress handler sets the blocker to
					// something other than "0". It checks every 200 ms and gives up after 60
					// seconds.
					while (GetBlocker(guid) == "0")
					{
						//60 sec
						if (DateTime.Compare(DateTime.Now, deadline) >= 0)
						{
							break;
						}
						System.Threading.Thread.Sleep(200);
					}
					// Reset so that the next wait in the same request blocks again.
					SetBlocker(guid, "0");//restore state
				}
			}

		}
		/// <summary>
		/// Get allowed file size
		/// </summary>
		/// <param name="filename">File name</param>
		/// <param name="size">current size</param>
		/// <returns></returns>
		private long checkFileLength(string filename, long size)
		{
			//file size checking here
			string extension = "";
			// The extension is the lowercased text after the last dot. A name with no dot, or
			// ending in a dot, uses "*". Example: "Photo.JPG" gives "jpg". Entries in AllowedFiles
			// are compared as stored.
			int i1 = filename.LastIndexOf(".");
			if (i1 >= 0)
			{
				extension = filename.Substring(i1 + 1).ToLower();
			}

			if (extension.Length == 0)//is *
			{
				extension = "*";
			}

			// Return codes: -1 means no check applies, 0 means allowed, -2 means the extension is
			// not listed and there is no "*" entry. Any positive value is the exceeded limit in
			// bytes. Callers treat every nonzero value as a rejection.
			if (AllowedFiles == null)
				return -1;

			if (!(this.needWait))
			{
				return -1;
			}

			if (AllowedFiles.Count == 0)
				return 0;

			int i;

			int ind = -1;

			// An exact extension match wins; otherwise the first "*" entry is the fallback.
			for (i = 0; i < AllowedFiles.Count; i++)
			{
				string file_ext = AllowedFiles[i].Ext;
				if (file_ext.Length > 0)
				{
					if ((file_ext == "*") && (ind < 0))
					{
						ind = i;
					}

					if (file_ext == extension)
					{
						break;
					}
				}
			}
			if ((i == AllowedFiles.Count) && (ind >= 0))
			{
				i = ind;
			}
			if (i == AllowedFiles.Count)
			{
				return -2;
			}

			// A negative MaxByteSize means no size limit.
			if (AllowedFiles[i].MaxByteSize >= 0)
				if (size > AllowedFiles[i].MaxByteSize)
				{
					return AllowedFiles[i].MaxByteSize;
				}

			return 0;

		}
		/// <summary>
		/// Substitute PostData from worker request
		/// </summary>
		/// <param name="request">Worker request</param>
		/// <param name="textParts">Content to substitute</param>
		private void PushRequestToIIS(HttpWorkerRequest request, byte[] textParts)
		{
			// Replaces the body the runtime has buffered, so that form parsing further on sees the
			// rewritten bytes instead of the raw upload. The private fields are looked up by name
			// on the IIS worker request or on the development server request. When neither type is
			// in the hierarchy, nothing is replaced and the original body stays.
			BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
			Type iisRequest = request.GetType();
			while (iisRequest != null &&
				iisRequest.FullName != "System.Web.Hosting.ISAPIWorkerRequest" &&
				iisRequest.FullName != "Microsoft.VisualStudio.WebHost.Request")
				iisRequest = iisRequest.BaseType;
			if (iisRequest != null)
			{
				if (iisRequest.FullName == "System.Web.Hosting.ISAPIWorkerRequest")
				{
					iisRequest.GetField("_contentAvailLength", flags).SetValue(request, textParts.Length);
					iisRequest.GetField("_contentTotalLength", flags).SetValue(request, textParts.Length);
					iisRequest.GetField("_preloadedContent", flags).SetValue(request, textParts);
					iisRequest.GetField("_preloadedContentRead", flags).SetValue(request, true);
				}
				else
				{
					// usefull for ASP.NET Development Server
					iisRequest.GetField("_contentLength", flags).SetValue(request, textParts.Length);
					iisRequest.GetField("_preloadedContentLength", flags).SetValue(request, textParts.Length);
					iisRequest.GetField("_preloadedContent", flags).SetValue(request, textParts);
				}
			}
		}

	}
}
