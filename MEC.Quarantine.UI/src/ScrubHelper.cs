/*
 * Wraps a COM HTML scrubber. The constructor picks one of three XML configuration files in the web
 * application's settings folder according to ScrubberMode, then configures the scrubber with that
 * file and an ini file beside it. ScrubStream adapts managed input and output streams to COM
 * IStreams and runs the scrub, and Dispose releases the COM object. If configuration throws a
 * COMException, the object is released at once and the field is left null, so every later
 * ScrubStream call returns false without touching COM.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using MEC.ML.QuarFilterManager;
using MEC.Quarantine.UI;

namespace MEC.Quarantine.UI
{
	/// <summary>
	/// Helper for basic scrubbing
	/// </summary>
	public class ScrubHelper : IDisposable
	{
		/// <summary>
		/// Defaults to ScrubberMode.Normal, which uses scrubconfig.xml.
		/// </summary>
		public ScrubHelper()
			:this(ScrubberMode.Normal)
		{
		}

		public ScrubHelper(ScrubberMode mode)
		{
            try
            {
                // MapPath relies on the current HTTP request, so this constructor can only run
                // while a request is being served.
                string webConfigPath = System.Web.HttpContext.Current.Server.MapPath("~/settings");
                string registrykey_web = Path.Combine(webConfigPath, "registrykey_web.ini");
                string configFile = "";

                switch (mode)
                {
                    case ScrubberMode.Normal:
                        configFile = Path.Combine(webConfigPath, "scrubconfig.xml");
                        break;
                    case ScrubberMode.Print:
                        configFile = Path.Combine(webConfigPath, "scrubber_print.xml");
                        break;
                    case ScrubberMode.NoImages:
                        configFile = Path.Combine(webConfigPath, "scrubber_noimages.xml");
                        break;
                }
                Trace.WriteLine("Configuring scrubber from: " + configFile + " and: " + registrykey_web, _cat);

                scrubber = new LANDETRO.Utils.CHTMLScrubberClass();
                scrubber.Config(configFile, registrykey_web);
            }
            catch(COMException comEx)
            {
                Trace.WriteLine("Error: Error configuring scrubber: " + comEx.Message, _cat);
                // Dispose releases whatever COM object was created and nulls the field, which
                // makes ScrubStream return false from then on; it also suppresses finalization for
                // this instance.
                Dispose();
            }
		}

		/// <summary>
		/// Scrubs the input string and returns the result in the outStream.
		/// The caller is responsible for providing both input and output streams
		/// </summary>
		/// <param name="inStream">The stream holding input html</param>
		/// <param name="outStream">The output stream of scrubbed html</param>
		/// <param name="result"></param>
		/// <returns>true if success, false on failure or configuration error</returns>
		public bool ScrubStream(Stream inStream, Stream outStream, out bool result)
		{
			result = false;

			if(scrubber == null)
				return false;

			try
			{
				Trace.WriteLine("Scrubbing...", _cat);
                System.Runtime.InteropServices.ComTypes.IStream inIStream = new StreamHelper.ManagedIStream(inStream);
				System.Runtime.InteropServices.ComTypes.IStream outIStream = new StreamHelper.ManagedIStream(outStream);

                int ret = scrubber.ScrubSpec(inIStream, outIStream, String.Empty);
				Trace.WriteLine("OK, scrubbed: " + ret, _cat);
				// The return value only says that the COM call completed, while result separately
				// reports whether ret was nonzero; for example, ret 0 gives a return of true with
				// result false.
				result = ret != 0;

				return true;
			}
			catch(COMException comEx) // scrub error
			{
				Trace.WriteLine("Error: COM error: " + comEx.Message, _cat);
				return false;
			}
			catch(IOException ioEx) // stream error
			{
				Trace.WriteLine("Error: IO error: " + ioEx.Message, _cat);
				return false;
			}
		}

        #region IDisposable Members

        public void Dispose()
		{
			if(scrubber != null)
			{
				// ReleaseComObject returns the remaining reference count, so looping until it
				// reaches 0 drops every wrapper reference this process holds; the IsComObject
				// check keeps ReleaseComObject from being called on a non-COM object.
				while(Marshal.IsComObject(scrubber) && Marshal.ReleaseComObject(scrubber) > 0) 
					;
				scrubber = null;
			}
			GC.SuppressFinalize(this);
		}

		~ScrubHelper()
		{
			Dispose();
		}

		#endregion

		private LANDETRO.Utils.CHTMLScrubberClass scrubber = null;
		const string _cat = "WebScrubber";
	
	}
}
