// Stands in for Google.Apis.Calendar.v3.Data.EventDateTime (package Google.Apis.Calendar.v3, which can't be had here):
// the start or end of an event, as the calendar API's JSON carries it.
using Newtonsoft.Json;

namespace Google.Apis.Calendar.v3.Data
{
    public class EventDateTime
    {
        [JsonProperty("dateTime")]
        public virtual string DateTimeRaw { get; set; }

        [JsonProperty("timeZone")]
        public virtual string TimeZone { get; set; }
    }
}
