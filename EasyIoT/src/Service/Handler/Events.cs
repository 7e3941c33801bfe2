/*
 * Serves a Server-Sent Events stream of the service's recent events. A client connects to
 * RealTime.EventStream and names where to resume through the Last-Event-ID header or a lastEventId
 * query value. It then receives each newer event as an id line and a JSON data line. Each request
 * polls RecentEvents once a second, ten times, and then returns, ending the response. The retry
 * field makes the client reconnect and send back the last id it saw.
 */
using EasyIoT.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web;
using WebGateway;

namespace EasyIoT.Service.Handler
{
    public class Events
    {
        private EasyIoTService _easyIoTService;

        public Events(EasyIoTService EasyIoTService)
        {
            _easyIoTService = EasyIoTService;
        }

        public bool ProcessRequest(WebServiceGatewayContex webContext)
        {
            bool requestOk = false;

            string api = string.Empty;
            List<Event> events = new List<Event>();

            // The third URL segment picks the API; any other value, or null, leaves requestOk
            // false.
            api = webContext.getUrlLevel(3);

            if (api != null)
            {
                switch (api)
                {
                    case "RealTime.EventStream":

                        webContext.Context.Response.ContentEncoding = System.Text.Encoding.UTF8;
                        webContext.Context.Response.ContentType = "text/event-stream";
                        webContext.Context.Response.AddHeader("Cache-Control", "no-cache");
                        webContext.Context.Response.AddHeader("Access-Control-Allow-Origin", "*");

                        // For user agents containing MSIE, a 2 KB line starting with a colon is
                        // written first; event stream clients treat such a line as a comment and
                        // ignore it.
                        if (webContext.Context.Request.UserAgent != null && webContext.Context.Request.UserAgent.Contains("MSIE"))
                        {
                            string preBuffer = ":" + new string(' ', 2048) + "\n";
                            byte[] bufferBytes = Encoding.UTF8.GetBytes(preBuffer);
                            webContext.Context.Response.OutputStream.Write(bufferBytes, 0, bufferBytes.Length);
                        }

                        // Tells the client to wait 1000 ms before reconnecting once this response
                        // ends.
                        var reconnect = Encoding.UTF8.GetBytes("retry: 1000\n");
                        webContext.Context.Response.OutputStream.Write(reconnect, 0, reconnect.Length);
                        webContext.Context.Response.OutputStream.Flush();

                        double lastTimeStamp = 0.0;
                        // A reconnecting client sends this header; the query value is the fallback
                        // when it is absent or empty.
                        string lastEventId = webContext.Context.Request.Headers.Get("Last-Event-ID");
                        if (lastEventId == null || lastEventId == "")
                        {
                            var query = HttpUtility.ParseQueryString(webContext.Context.Request.Url.Query);

                            lastEventId = query.Get("lastEventId");
                        }
                        if (lastEventId != null && lastEventId != "" && double.TryParse(lastEventId, out lastTimeStamp))
                        {
                            // The id is the event's time in microseconds, written with 15
                            // significant digits, so it lies within 5 µs of that time. Resuming
                            // 5 µs after it leaves out the event the id names and no later one.
                            lastTimeStamp = lastTimeStamp / 1000.0 + 0.005;
                        }

                        // With no usable id, the stream starts at the current time, so older
                        // events are not replayed. An unparsable id also lands here, because
                        // TryParse sets the out value to 0.
                        if (lastTimeStamp == 0.0)
                        {
                            lastTimeStamp = (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0)).TotalMilliseconds;
                        }

                        // Ten passes with a one-second sleep keep the response open for about 10
                        // s.
                        for (int count = 0; count < 10; count++)
                        {
                            // The first pass uses >= so an event exactly at the start time is
                            // included. Later passes use > because lastTimeStamp then equals the
                            // last event sent, which must not be resent.
                            if (count == 0)
                            {
                                events = _easyIoTService.RecentEvents.ToList<Event>().FindAll(le => le != null && le.UnixTimestamp >= lastTimeStamp);
                            }
                            else
                            {
                                events = _easyIoTService.RecentEvents.ToList<Event>().FindAll(le => le != null && le.UnixTimestamp > lastTimeStamp);
                            }

                            if (events.Count > 0)
                            {
                                foreach (Event ev in events)
                                {
                                    // The id is the timestamp times 1000, which the resume code
                                    // above divides back.
                                    var modJSon = Encoding.UTF8.GetBytes("id: " + ev.UnixTimestamp * 1000.0 + "\ndata: " + Newtonsoft.Json.JsonConvert.SerializeObject(ev) + "\n\n");
                                    webContext.Context.Response.OutputStream.Write(modJSon, 0, modJSon.Length);
                                    webContext.Context.Response.OutputStream.Flush();
                                    // Advances the resume point event by event, so the next pass
                                    // sends only newer events.
                                    lastTimeStamp = ev.UnixTimestamp;
                                }
                            }

                            Thread.Sleep(1000);
                        }

                        requestOk = true;
                        break;
                }

            }

            return requestOk;
        }
    }
}
