// Stands in for Google.Apis.Calendar.v3.EventsResource (package Google.Apis.Calendar.v3, which can't be had here),
// on the served Google.Apis client library: the calendar API's events requests.
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Calendar.v3
{
    public class EventsResource
    {
        private readonly IClientService service;

        public EventsResource(IClientService service)
        {
            this.service = service;
        }

        public InsertRequest Insert(Event body, string calendarId)
        {
            return new InsertRequest(service, body, calendarId);
        }

        /// <summary>Creates an event: POST calendars/{calendarId}/events.</summary>
        public class InsertRequest : ClientServiceRequest<Event>
        {
            public InsertRequest(IClientService service, Event body, string calendarId) : base(service)
            {
                Body = body;
                CalendarId = calendarId;
                InitParameters();
            }

            [RequestParameter("calendarId", RequestParameterType.Path)]
            public virtual string CalendarId { get; private set; }

            private Event Body { get; set; }

            public override string MethodName => "insert";

            public override string HttpMethod => "POST";

            public override string RestPath => "calendars/{calendarId}/events";

            protected override object GetBody() => Body;

            protected override void InitParameters()
            {
                base.InitParameters();
                RequestParameters.Add("calendarId", new Parameter
                {
                    Name = "calendarId",
                    IsRequired = true,
                    ParameterType = "path",
                });
            }
        }
    }
}
