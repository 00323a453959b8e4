// Stands in for Google.Apis.Calendar.v3.Data.Event (package Google.Apis.Calendar.v3, which can't be had here):
// the calendar API's event resource, with the fields the callers set.
using Newtonsoft.Json;

namespace Google.Apis.Calendar.v3.Data
{
    public class Event
    {
        [JsonProperty("summary")]
        public virtual string Summary { get; set; }

        [JsonProperty("description")]
        public virtual string Description { get; set; }

        [JsonProperty("start")]
        public virtual EventDateTime Start { get; set; }

        [JsonProperty("end")]
        public virtual EventDateTime End { get; set; }
    }
}
