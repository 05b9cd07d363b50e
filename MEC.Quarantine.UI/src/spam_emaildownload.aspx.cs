/*
 * Sends a quarantined message to the browser as an .eml attachment. Page_Load expects the message
 * stream and a file name in session state under DOWNLOAD_STREAM and DOWNLOAD_FILENAME and strips
 * characters that are not allowed in file names. It then calls DownloadFile, which rewinds the
 * stream and copies it into the response in 80 KB chunks before ending the response. Errors are
 * traced and also recorded in session as ERROR_DETAILS in the form code;message.
 */
using System;
using System.Text.RegularExpressions;
using System.IO;
using System.Diagnostics;
using MEC.Quarantine.UI;

// quar namespaces
using ContentSecurity.ML.Quar.Base;

namespace MEC.Quarantine.UI
{
    /// <summary>
    /// SpamEmailDownload WebForm main class
    /// </summary>
    public class SpamEmailDownload : System.Web.UI.Page
    {
        #region designer
        protected System.Web.UI.HtmlControls.HtmlForm form1;
        #endregion

        #region controls event
        
        /// <summary>
        /// main code
        /// </summary>
        protected void Page_Load(object sender, System.EventArgs e)
        {
            if(!this.Page.IsPostBack)
                FileLog("---------- download.aspx.cs ----------");

            // load item content
            if(Session["DOWNLOAD_STREAM"] != null)
            {                
                // The cast requires a Stream, and that stream must also support Seek, because
                // DownloadFile rewinds it.
                m_strmItem	= (System.IO.Stream) Session["DOWNLOAD_STREAM"];
            }
            else
            {
                // m_strmItem stays null here, yet DownloadFile still runs; its try block then
                // fails and the failure is logged as DL2.
                ErrorLog("DL1", "Download stream not found");
            }            

            // get the subject (filename)
            if (Session["DOWNLOAD_FILENAME"]!=null)
            {
                // A missing or empty name leaves m_sSubject empty, so the download is named just
                // ".eml".
                m_sSubject =Convert.ToString(Session["DOWNLOAD_FILENAME"]);
                if (!String.IsNullOrEmpty(m_sSubject))
                {
                    m_sSubject=CleanFromInvalidFileNameChars(m_sSubject);
                    FileLog("Clean download filename: " + m_sSubject);
                }
                else
                    FileLog("[download:Page_Load()]: Item subject is empty/null"); 
            }

            // send item to specified location
            DownloadFile();
        }
        #endregion

        /// <summary>
        /// push file content to client browser
        /// </summary>
        private void DownloadFile()
        {
            try
            {
                FileLog("download:Starting file download...");
                
				// Clearing content and headers removes anything the page pipeline has already
				// buffered, so the attachment is the only body sent.
				Response.Clear();
                Response.ClearContent();
                Response.ClearHeaders();
                Response.ContentType="application/unknown";

                string sFileName = m_sSubject+".eml";
                string sHeaderPart = "attachment; filename=\"{0}\"";
                // UrlEncode turns spaces into '+' and escapes other unsafe characters; for
                // example, "Re hello.eml" becomes "Re+hello.eml".
                string sContentDisposition =  string.Format(sHeaderPart,
                    Server.UrlEncode(sFileName));  
                
				Response.AppendHeader ("Content-Disposition",sContentDisposition );									

                Response.BufferOutput=true;                

                byte[] bytearray;
                byte[] buffer1 = new byte[81920];

                int value = 0;
                // Rewinding makes the download start at the first byte, whatever position the
                // stream was left at.
                m_strmItem.Seek(0, System.IO.SeekOrigin.Begin);
                do 
                {
                    value = m_strmItem.Read(buffer1, 0, 81920);

                    if (value > 0) 
                    {
                        // A short read is copied into an array of exactly that length so that
                        // stale bytes from an earlier chunk are not sent. For example, a
                        // 200000-byte stream is written as 81920, 81920 and 36160 bytes, and the
                        // next read returns 0, which ends the loop.
                        if (value != 81920) 
                        {
                            bytearray = new byte[value];
                            Array.Copy(buffer1, bytearray, value);
                            Response.BinaryWrite(bytearray);
                        } 
                        else
                        {
                            Response.BinaryWrite(buffer1);
                        }                                                                       
                    }
                }
                while(value>0);
                
				Response.Flush();
			}
            catch(Exception ex)
            {
                ErrorLog("DL2", ex.Message);
            }
			
			// Response.End stops the rest of the page from writing to the response, both after a
			// successful copy and after an error.
			Response.End();
			FileLog("download:File downloaded successfully");
		}
        #region helper functions
        private const string CATEGORY = "QuarWeb";
        private string m_sSubject="";
        private System.IO.Stream m_strmItem = null;
        // WRite message to log file
        private void FileLog(string sMessage)
        {
            System.Diagnostics.Trace.WriteLine(sMessage, CATEGORY);    
        }

        //Write Error to log file
        private void ErrorLog(string sErrorCode, Exception ex)
        {
            // The log line gets the full exception text, while the session keeps only its message.
            FileLog(String.Format("ERROR[{0}]: {1}", sErrorCode, ex));
            Session["ERROR_DETAILS"]=String.Format("{0};{1}", sErrorCode, ex.Message);
        }

        //Write Error to log file
        private void ErrorLog(string sErrorCode, string sMessage)
        {
            FileLog(String.Format("ERROR[{0}]: {1}", sErrorCode, sMessage));
            Session["ERROR_DETAILS"]=String.Format("{0};{1}", sErrorCode, sMessage);
        }

        private string CleanFromInvalidFileNameChars(string sText)
        {
            // Inside a regex character class a backslash escapes the next character, so the
            // backslash among the invalid characters is doubled to match itself literally; for
            // example, on Windows "Re: a/b?" becomes "Re ab".
            string sInvalid    = new string(Path.GetInvalidFileNameChars());
            //need escape char within []
            sInvalid=("["+sInvalid.Replace(@"\",@"\\")+"]"); 

            Regex rx = new Regex(sInvalid); 
            string strResult = rx.Replace(sText, ""); 

            return strResult;
        }

        #endregion
    }
}
