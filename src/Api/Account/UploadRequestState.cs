/*
 * Holds the state of one asynchronous HTTP upload and of the response bytes read back for it.
 * Setting TotalUpload raises OnUploadProgress with a percentage of ContentLength, so ContentLength
 * must be non-zero before progress is reported. Success and Fail each fire once, exclude each
 * other, and pass the response decoded as UTF-8 text. The constructor alters process-wide
 * ServicePointManager settings in the same way as the download state does.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace LorraRex.Api.Account
{
    public class UploadRequestState
    {
        // This class stores the State of the request.
        public const int BufferSize = 8192;
        public byte[] RequestData;
        public event OnCompleteHandler OnUploadFail;
        public event OnCompleteHandler OnUploadSuccess;
        public event OnProgressHandler OnUploadProgress;
        public byte[] BufferRead;
        public HttpWebRequest Request;
        public System.IO.Stream ResponseStream;
        public long ContentLength;
        int totalUpload = 0;
        public int TotalUpload
        {
            get { return totalUpload; }
            set
            {
                // Only a changed value reports progress, so assigning the same total again raises
                // no event.
                if (totalUpload != value)
                {
                    totalUpload = value;
                    OnUploadProgress?.Invoke(null, GetProgress(totalUpload, ContentLength));
                }
            }
        }
        static int GetProgress(long uploaded, long total)
        {
            // Multiplies before dividing so integer division keeps precision: 2048 of 8192 bytes
            // gives 204800 / 8192 = 25.
            return (int)(uploaded * 100 / total);
        }

        private bool success;
        private bool fail;

        public bool Success
        {
            get { return success; }
            set
            {
                if (!success && !fail && success != value)
                {
                    success = value;
                    // The handler receives the whole accumulated response as UTF-8 text.
                    OnUploadSuccess?.Invoke(Encoding.UTF8.GetString(RequestData));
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
                    // Passes null when RequestData is null, so a failure can still be reported
                    // without a body.
                    OnUploadFail?.Invoke(RequestData == null ? null : Encoding.UTF8.GetString(RequestData));
                }
            }
        }

        public void AppendData(byte[] newData)
        {
            // Builds a new array sized for both parts; with 4 bytes held and 6 new, the result has
            // 10 bytes, old first.
            var combined = new byte[this.RequestData.Length + newData.Length];
            Buffer.BlockCopy(this.RequestData, 0, combined, 0, this.RequestData.Length);
            Buffer.BlockCopy(newData, 0, combined, this.RequestData.Length, newData.Length);
            this.RequestData = combined;
        }
        public Decoder StreamDecode = Encoding.UTF8.GetDecoder();

        public UploadRequestState()
        {
            BufferRead = new byte[BufferSize];
            RequestData = new byte[0];
            Request = null;
            ResponseStream = null;
            ContentLength = 0;
            success = false;
            fail = false;
            // Each construction adds another handler to this static callback.
            ServicePointManager.ServerCertificateValidationCallback = ServicePointManager.ServerCertificateValidationCallback + delegate (object s, System.Security.Cryptography.X509Certificates.X509Certificate cert, System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors sslPolicyErrors)
            {
                return sslPolicyErrors == SslPolicyErrors.None;
            };
            System.Net.ServicePointManager.Expect100Continue = true;
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        }
    }
}
