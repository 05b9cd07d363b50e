/*
 * Renders a quarantined message body held in session state into the response, either as scrubbed
 * HTML or as HTML-encoded plain text. Page_Load reads the content type and charset from the
 * session value ContentType_Charset and, on a first request, passes Body_Stream to ProcessStream.
 * ProcessStream copies the body into the m_fileBytes field and chooses the text or HTML path by
 * content type. Both paths read through a SlidingStream whose NeedData and NeedSize handlers serve
 * bytes from that field, so the field must be filled before either path runs. The HTML path runs
 * the content through ScrubHelper and falls back to entity-escaping the raw markup when scrubbing
 * fails.
 */
using System;
using MEC.Quarantine.UI;
using System.IO;
using System.Diagnostics;
using StreamHelper;

namespace MEC.Quarantine.UI
{
    /// <summary>
    /// SpamItemContent WebForm main class
    /// </summary>
    public class SpamItemContent : System.Web.UI.Page
    {        
        /// <summary>
        /// main code
        /// </summary>
        protected void Page_Load(object sender, System.EventArgs e)
        {
            //Write to log
            if(!this.Page.IsPostBack)
                FileLog("---------- itemcontents.aspx.cs ----------");

            // Convert.ToString gives an empty string for a missing session value, so the split
            // still yields one element; the content type is then empty, which selects the
            // plain-text path. For example, "text/html;utf-8" splits into the content type
            // "text/html" and the charset "utf-8".
            string sTypeCharset  = Convert.ToString(Session["ContentType_Charset"]);
            string[] sTypeCharsetArray = sTypeCharset.Split(";".ToCharArray());
            //Content Type
            m_sContentType = sTypeCharsetArray[0];
            //Charset
            m_sCharset   = sTypeCharsetArray.Length > 1 ? sTypeCharsetArray[1] : "";

            if (Session["Body_Stream"] != null)
            {
                System.IO.Stream bodyStream  = (System.IO.Stream) Session["Body_Stream"];

                // Only the initial request renders the body, with print mode off and images
                // removed; a postback writes nothing from here.
                if(!IsPostBack)
                    ProcessStream(bodyStream,false,true);
            }
        }

        //Write Message To Log File
        private void FileLog(string sMessage)
        {
            System.Diagnostics.Trace.WriteLine(sMessage,CATEGORY);
        }

		
        //Write Error To Log File
        private void ErrorLog(string sErrorCode, string sMessage)
        {
            FileLog(String.Format("ERROR[{0}]: {1}", sErrorCode, sMessage));
            Session["ERROR_DETAILS"]=String.Format("{0};{1}", sErrorCode, sMessage);
        }
        
        /// <summary>
        /// Takes a strem, allows to scrub it and ouputs it on response stream
        /// </summary>
        /// <param name="sois"></param>
        /// <param name="printMode"></param>
        /// <param name="removeImages"></param>
        private void ProcessStream(System.IO.Stream sois, bool printMode, bool removeImages)
        {            
            try
            {                
                // Reads the whole stream from position 0; a null result, meaning no stream or a
                // read error, skips rendering entirely.
                byte[] bytes = GetStreamBytes(sois, 0);
                if (bytes!=null)
                {
                    m_lFullSize =bytes.Length;
                    // This copy backs ss_NeedData, and m_lFullSize backs ss_NeedSize; both must be
                    // set before any SlidingStream is read.
                    m_fileBytes =new byte[ m_lFullSize];
                    bytes.CopyTo(m_fileBytes, 0);
                    // With buffering off, output is sent as it is written; WriteHtmlData turns
                    // buffering back on for the scrubbed HTML.
                    Response.Buffer = false;
                    Response.Clear();

                    // try to get a clean charset 
                    string sCharset = m_sCharset;
                    // An empty charset falls back to windows-1252 and "unicode" is mapped to
                    // utf-8; the destination charset passed on is always the same as the source
                    // here.
                    if(String.IsNullOrEmpty(sCharset))
                        sCharset = "windows-1252";
                    if(sCharset == "unicode")
                         sCharset = "utf-8";

                    String sDestCharset = sCharset;
                    FileLog("Source encoding: " + sCharset);

                    // Only a text/html type, compared ignoring case, takes the HTML path; anything
                    // else, including an empty type, is shown as text.
                    if (m_sContentType.Equals("text/html", StringComparison.InvariantCultureIgnoreCase))                        
                        DisplayHtml(bytes, sCharset, sDestCharset, printMode, removeImages);
                    else                    
                        DisplayText(bytes, sCharset, sDestCharset, printMode);                    
                    
                }
            }
            catch (Exception exp)
            {
                ErrorLog("I1", exp.Message);
            }
        }

        private void DisplayText(byte[] initialBuffer, string sourceCodePage, string destCodePage, bool printMode)
        {
            try
            {
                FileLog("Writing plain data...");

                // The SlidingStream starts from the given buffer and asks the two handlers for the
                // total size and for further bytes as it is read.
                using (SlidingStream ss = new SlidingStream(initialBuffer))
                {

                    ss.NeedData += new SlidingStream.NeedDataHandler(ss_NeedData);
                    ss.NeedSize += new SlidingStream.NeedSizeHandler(ss_NeedSize);

                    if (String.IsNullOrEmpty(destCodePage))
                        destCodePage = "utf-8";

                    FileLog("Destination encoding: " + destCodePage);

                    Response.ContentType = "text/html";

                    try
                    {
                        Response.ContentEncoding =
                            System.Text.Encoding.GetEncoding(destCodePage);
                    }
                    catch (Exception nex)
                    {
                        FileLog("Warning: encoding not supported " + nex.Message);
                        Response.ContentEncoding =
                            System.Text.Encoding.Default;
                    }
					// The meta tag repeats the response charset, and the monospace div keeps text
					// columns aligned.
					Response.Write("<html><head><meta HTTP-EQUIV=\"Content-Type\" Content=\"text-html; charset=" + destCodePage + "\"></head><body><div style='font-family:monospace'>");

                    StreamReader sr;

                    try
                    {
                        // The true argument lets a byte order mark in the data override the given
                        // encoding; an unknown encoding name falls back to the system default.
                        sr = new StreamReader(ss, System.Text.Encoding.GetEncoding(sourceCodePage), true);
                    }
                    catch(Exception nex)
                    {
                        FileLog("Warning: encoding not supported " + nex.Message);
                        sr = new StreamReader(ss, System.Text.Encoding.Default, true);
                    }

                    char[] arr = new char[1024 * 40];

                    int ret = 0;
                    while ((ret = sr.Read(arr, 0, arr.Length)) > 0)
                    {
                        string sData = Server.HtmlEncode(new string(arr, 0, ret));
                        // HtmlEncode runs first, so the tags and entities added here are not
                        // escaped themselves. CRLF is replaced before lone CR and LF so that one
                        // line break yields one <BR>, not two. Tabs become seven non-breaking
                        // spaces plus a space, and each pair of spaces becomes two non-breaking
                        // spaces; for example, "a   b" (three spaces) becomes "a&nbsp;&nbsp; b".
                        sData = sData.Replace("\r\n", "<BR>")
                                .Replace("\r", "<BR>")
                                .Replace("\n", "<BR>")
                                .Replace("\t", "&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp; ")
                                .Replace("  ", "&nbsp;&nbsp;");

                        Response.Output.Write(sData);
                    }

					Response.Write ("</div></body></html>");

				}
                Response.Flush();
            }
            catch (Exception ex)
            {
                ErrorLog("I2", ex.Message);
            }            
        }

        /// <summary>
        /// Unlike DisplayText, an empty destination name here defaults to the source name rather
        /// than to utf-8.
        /// </summary>
        private void DisplayHtml(byte[] initialBuffer, string sourceCodePage, string destCodePage, bool printMode, bool removeImages)
        {
            FileLog("Writing HTML data...");
            Response.ContentType = "text/html";
            using (SlidingStream ss = new SlidingStream(initialBuffer))
            {                
                ss.NeedData += new SlidingStream.NeedDataHandler(ss_NeedData);
                ss.NeedSize += new SlidingStream.NeedSizeHandler(ss_NeedSize);

                // If no code page supplied, default to source

                if (String.IsNullOrEmpty(destCodePage))                 
                    destCodePage = sourceCodePage;

                    
                FileLog("Destination encoding: " + destCodePage);

			    Response.ContentType = "text/html";					
                try
                {
                    Response.ContentEncoding = System.Text.Encoding.GetEncoding(destCodePage);
                }
                catch (Exception nex)
                {
                    FileLog("Warning: encoding not supported " + nex.Message);
                    Response.ContentEncoding = System.Text.Encoding.Default;
                    // If the destination name is not supported, both names are reset to the
                    // default encoding's web name, so CPStream receives a matching pair.
                    sourceCodePage = destCodePage = Response.ContentEncoding.WebName;
                }

                try
                {
                    // CPStream wraps the response output stream together with the source and
                    // destination charset names; it is disposed only after WriteHtmlData has
                    // written all output through it.
                    using (CPStream cps = new CPStream(Response.OutputStream, sourceCodePage, destCodePage))
                    {
                        WriteHtmlData(ss, cps, printMode, removeImages);
                    }
                }
                catch(Exception ex)
                {
                    ErrorLog("I3", ex.Message);
                }
            }
        }
        
        
        /// <summary>
        /// Reports the total byte count stored by ProcessStream.
        /// </summary>
        private long ss_NeedSize(object source)        
        {
            return m_lFullSize;
        }

        private int ss_NeedData(object source,byte[] buffer, long position, int bufferOffset, int count)        
        {
            try
            {
                byte[] bytesSegment = new byte[count];
                // Copies count bytes starting at position. If that range runs past the end of
                // m_fileBytes, Array.Copy throws, the error is logged as I4 and 0 is returned;
                // otherwise the return value is count.
                System.Array.Copy(m_fileBytes,  position,
                    bytesSegment,0,  (long)count); 

            
                if (bytesSegment!=null && bytesSegment.Length>0)
                {                    
                    bytesSegment.CopyTo(buffer, bufferOffset);
                    return bytesSegment.Length;
                }
                else
                {
                    return 0;
                }
            }
            catch(Exception ex)
            {
                ErrorLog("I4", ex.Message);
                return 0;
            }              
        }

        /// <summary>
        /// Handles scrubbing
        /// </summary>
        /// <param name="source"></param>
        /// <param name="destination"></param>
        /// <param name="bPrintMode"></param>
        private void WriteHtmlData(Stream source, Stream destination, bool bPrintMode, bool bRemoveImages)
        {
            try
            {
                FileLog("itemcontents:WriteHtmlData");

                bool bScrubbed = false;

                //create scrubber
                ScrubberMode scrubMode = ScrubberMode.Normal;
                // Print mode takes precedence over removeImages, so the three flag combinations
                // map to Print, NoImages or Normal.
                if (bPrintMode)
                    scrubMode = ScrubberMode.Print;
                else
                    scrubMode = bRemoveImages ? ScrubberMode.NoImages : ScrubberMode.Normal;

                // The using block releases the COM scrubber even when scrubbing or the fallback
                // throws.
                using (ScrubHelper scrubber = new ScrubHelper(scrubMode))
                {                                        
                    Response.BufferOutput = true;
                    
                    //scrub stream
                    if(!scrubber.ScrubStream(source, destination, out bScrubbed))
                    {
                        // ScrubStream returns false when the scrubber could not be configured or
                        // raised a COM or IO error. The fallback then reads the source from its
                        // current position and writes the markup as visible escaped text instead
                        // of rendering it. bScrubbed only carries the scrubber's own return value
                        // and does not decide whether the fallback runs.
                        FileLog("Warning: Scrubber failed, writing encoded text...");
                        //if scrubber fails, write the content as encoded text
                        WriteEncodedStream(source, destination);
                    }

                    Response.Flush();
                }
            }
            catch (Exception ex)
            {
                ErrorLog("I5", ex.Message);
            }
        }

        /// <summary>
        /// Copies the source to the destination unchanged, in 1 KB chunks, until a read returns 0.
        /// </summary>
        private void WriteStream(Stream source, Stream destination)
        {
            byte[] buf = new byte[1024];
            FileLog("Starting direct writing...");
            int nRead = source.Read(buf, 0, buf.Length);
            while(nRead > 0)
            {
                destination.Write(buf, 0, nRead);
                nRead = source.Read(buf, 0, buf.Length);
            }
            FileLog("Direct writing ready");
        }

        private void WriteEncodedStream(Stream source, Stream destination)
        {
            byte[] buf = new byte[1024];
            FileLog("Starting encoded writing...");
            int nRead = source.Read(buf, 0, buf.Length);
            while (nRead > 0)
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    for (int i = 0; i < nRead; i++)
                    {
                        string sEntity = null;
                        // Works byte by byte, so only the five single-byte ASCII characters are
                        // replaced and every other byte passes through unchanged; for example, the
                        // bytes of <b>x</b> become &lt;b&gt;x&lt;/b&gt;.
                        switch (buf[i])
                        {
                            case (byte)'<': sEntity = "&lt;"; break;
                            case (byte)'>': sEntity = "&gt;"; break;
                            case (byte)'&': sEntity = "&amp;"; break;
                            case (byte)'"': sEntity = "&quot;"; break;
                            case (byte)'\'': sEntity = "&#39;"; break;
                        }
                        if (sEntity != null)
                        {
                            byte[] entityBytes = System.Text.Encoding.ASCII.GetBytes(sEntity);
                            ms.Write(entityBytes, 0, entityBytes.Length);
                        }
                        else
                        {
                            ms.WriteByte(buf[i]);
                        }
                    }
                    // GetBuffer can return an array longer than the data written, so only
                    // ms.Length bytes are sent.
                    destination.Write(ms.GetBuffer(), 0, (int)ms.Length);
                }
                nRead = source.Read(buf, 0, buf.Length);
            }
            FileLog("Encoded writing ready");
        }
        
        /// <summary>
        /// Reads Stream content into bytes array
        /// </summary>
        /// <param name="sois"></param>
        /// <param name="lPosition"></param>
        /// <returns></returns>
        private byte[] GetStreamBytes(Stream sois, long lPosition)
		{
            try
            {
                byte[] buffer=null;

                if (sois != null)
                {
                    byte[] buffer1 = new byte[BUFFER_SIZE];
                    byte[] bytearray;

                    int value = 1;
                    // The target array is sized from sois.Length up front, so the stream must
                    // report its length; reading starts at lPosition, and each chunk is placed at
                    // offset lCount.
                    buffer= new byte[sois.Length];

                    long lCount = 0;

                    sois.Position = lPosition;
                    while (value > 0) 
                    {
                        value = sois.Read(buffer1, 0, BUFFER_SIZE);

                        if (value > 0) 
                        {
                            // A short read is copied to an exact-size array before being placed,
                            // while a full 81920-byte read is copied directly.
                            if (value != BUFFER_SIZE) 
                            {
                                bytearray = new byte[value];
                                Array.Copy(buffer1, bytearray, value);
                                bytearray.CopyTo(buffer, lCount);
                            } 
                            else
                            {
                                buffer1.CopyTo(buffer, lCount);
                            }

                            lCount = lCount + value ;                        
                        }
                    }    
                }

                return buffer;
            }
            catch (Exception exp)
            {
                // Any read failure is logged as I6 and turned into null, which ProcessStream
                // treats as nothing to render.
                ErrorLog("I6", exp.Message);
                return null;
            }
        }
        #region private field

        private string m_sContentType ="";
        private string m_sCharset ="";

        // Assembly identifier (to be used like namespace)
        private const string CATEGORY = "QuarWeb";
        /// <summary>
        /// Set once per request by ProcessStream and read by the SlidingStream handlers ss_NeedSize
        /// and ss_NeedData.
        /// </summary>
        private long m_lFullSize;
        private byte[] m_fileBytes;

        // Size of read buffer, arbitrary
        private const int BUFFER_SIZE = 1024*80;
        #endregion

       
    }
}
