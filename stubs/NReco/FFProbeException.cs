// Stands in for NReco.VideoInfo.FFProbeException (NReco.VideoInfo, which can't be had here).
namespace NReco.VideoInfo
{
    public class FFProbeException : Exception
    {
        public FFProbeException(int errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; }
    }
}
