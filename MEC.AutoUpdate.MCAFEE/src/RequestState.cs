using System;
using System.Text;
using System.Threading;

namespace MEC.AutoUpdate.MCAFEE
{
    // This is the state object for each async request
    class RequestState
    {
        private const int BufferSize = 1024;        //  1k buffer per Async read call
        public StringBuilder RequestData;           //  Store all the data read during asynchronous I/O
        public byte[] BufferRead;                   //  Async read buffer
        public System.Net.WebRequest Request;       //  The webrequest to start the asynchronous read
        public System.IO.Stream ResponseStream;     //  The async http response stream
        /// <summary>
        /// Decoder is stateful, so a UTF-8 character split across two 1024-byte reads is completed
        /// on the next call instead of being garbled.
        /// </summary>
        public System.Text.Decoder StreamDecode = System.Text.Encoding.UTF8.GetDecoder(); // Special decoder for response to deal with UTF-8 escape chars
        public String PostData;                     // Storage for any Post parameters if needed
        public ManualResetEvent allDone;            //  Signal if este object whole request is compleated

        public RequestState(ref LANDETRO.Common.AutoUpdate.CONTEXT context)
        {
            // Each async read fills at most these 1024 bytes.
            BufferRead = new byte[BufferSize];
            RequestData = new StringBuilder(String.Empty);
            Request = null;
            ResponseStream = null;
            PostData = "";
            // Shares the context's event rather than creating one, so whoever waits on the context
            // is released when this request signals completion.
            allDone = context.allDone;
        }
    }
}
