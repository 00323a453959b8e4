// Stands in for Google.Apis.Calendar.v3.CalendarService (package Google.Apis.Calendar.v3, which can't be had here),
// on the served Google.Apis client library. The API's base address comes from the setting GoogleCalendarApiUrl.
using Google.Apis.Services;

namespace Google.Apis.Calendar.v3
{
    public class CalendarService : BaseClientService
    {
        public CalendarService(Initializer initializer) : base(initializer)
        {
            Events = new EventsResource(this);
        }

        public EventsResource Events { get; }

        public override string Name => "calendar";

        public override string BaseUri => LorraRex.Properties.Settings.Default.GoogleCalendarApiUrl;

        public override string BasePath => "calendar/v3/";

        public override IList<string> Features => new string[0];
    }
}
