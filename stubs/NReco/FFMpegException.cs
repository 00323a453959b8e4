// Stands in for NReco.VideoConverter.FFMpegException (NReco.VideoConverter, which can't be had here).
namespace NReco.VideoConverter
{
    public class FFMpegException : Exception
    {
        public FFMpegException(int errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; }
    }
}
