// Stands in for NReco.VideoConverter.ConvertProgressEventArgs (NReco.VideoConverter, which can't be had here).
namespace NReco.VideoConverter
{
    public class ConvertProgressEventArgs : EventArgs
    {
        public ConvertProgressEventArgs(TimeSpan processed, TimeSpan totalDuration)
        {
            Processed = processed;
            TotalDuration = totalDuration;
        }

        public TimeSpan Processed { get; }

        public TimeSpan TotalDuration { get; }
    }
}
