/*
 * Holds the state of one asynchronous HTTP download: the request, its response stream, a reusable
 * read buffer and the bytes gathered so far, which AppendData grows by copying. The outcome flags
 * Success, Fail and Expired raise their events when first set, and once Success or Fail is set,
 * neither can be set again. Constructing an instance also changes process-wide ServicePointManager
 * settings, so it affects every later web request in the process.
 */
using System;
using System.Net.Security;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace LorraRex.Api.Account
{
    public class DownloadRequestState
    {
        // This class stores the State of the request.
        public const int BufferSize = 1024 * 512;
        public byte[] RequestData;
        public event OnCompleteHandler OnDownloadFail;
        public event OnCompleteHandler OnDownloadSuccess;
        public event OnCompleteHandler OnExpired;
        public event OnProgressHandler OnDownloadProgress;
        public byte[] BufferRead;
        public HttpWebRequest Request;
        public System.IO.Stream ResponseStream;
        public long ContentLength;
        public string FileName;
        public string Folder;
        public bool IsGroup;
        private bool success;
        private bool fail;
        private bool expired;

        public bool Success
        {
            get { return success; }
            set
            {
                // Fires OnDownloadSuccess only on the first false-to-true change while neither
                // Success nor Fail is set; assigning false never fires anything.
                if (!success && !fail && success != value)
                {
                    success = value;
                    OnDownloadSuccess?.Invoke(null);
                }
            }
        }

        public bool Fail
        {
            get { return fail; }
            set
            {
                if (!success && !fail && fail != value)
                {
                    fail = value;
                    OnDownloadFail?.Invoke(null);
                }
            }
        }

        public bool Expired
        {
            get { return expired; }
            set
            {
                // Unlike the Success and Fail checks, this one does not look at fail, so Expired
                // can still be raised after a failure but not after success.
                if (!success && !expired && expired != value)
                {
                    expired = value;
                    OnExpired?.Invoke(null);
                }
            }
        }

        public void AppendData(byte[] newData)
        {
            // Grows by copying into a new array: with 3 bytes held and 2 new, a 5-byte array gets
            // the old bytes at 0-2 and the new ones at 3-4; a null argument throws on Length.
            var combined = new byte[this.RequestData.Length + newData.Length];
            Buffer.BlockCopy(this.RequestData, 0, combined, 0, this.RequestData.Length);
            Buffer.BlockCopy(newData, 0, combined, this.RequestData.Length, newData.Length);
            this.RequestData = combined;
        }
        public Decoder StreamDecode = Encoding.UTF8.GetDecoder();

        public DownloadRequestState()
        {
            BufferRead = new byte[BufferSize];
            RequestData = new byte[0];
            Request = null;
            ResponseStream = null;
            ContentLength = 0;
            FileName = string.Empty;
            success = false;
            fail = false;
            // Adds one more handler to the static callback on each construction; when a multicast
            // delegate returns a value, the result of the last handler invoked is the one
            // returned.
            ServicePointManager.ServerCertificateValidationCallback = ServicePointManager.ServerCertificateValidationCallback + delegate (object s, System.Security.Cryptography.X509Certificates.X509Certificate cert, System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors sslPolicyErrors)
            {
                return sslPolicyErrors == SslPolicyErrors.None;
            };
            System.Net.ServicePointManager.Expect100Continue = true;
            // Sets the allowed protocols for the whole process, not only for this request.
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        }


        public void AppendData(byte[] data, int unused)
        {
            var combined = new byte[this.RequestData.Length + data.Length];
            Buffer.BlockCopy(this.RequestData, 0, combined, 0, this.RequestData.Length);
            Buffer.BlockCopy(data, 0, combined, this.RequestData.Length, data.Length);
            this.RequestData = combined;
        }
    }
}
