/*
 * Tests Service1 by subclassing it to call its start and stop hooks, and by reaching its private
 * members through reflection. Each test writes WeatherServer.xml next to the test binaries, runs
 * one service step, and compares the event log messages that step wrote. HTTP calls go to a local
 * HttpListener that records each request's method. A static constructor points Mono's event log at
 * a new temp directory before any test runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

namespace WhertherServer1.Tests
{
    public class Service1Tests
    {
        class TestService : Service1
        {
            /// <summary>
            /// OnStart is given null arguments.
            /// </summary>
            public void Start() { OnStart(null); }
            /// <summary>
            /// The new modifier hides the inherited Stop so the protected OnStop can be called
            /// directly.
            /// </summary>
            public new void Stop() { OnStop(); }
            // Private members, reached as the timer reaches TimedEvent.
            public object Call(string name) { return typeof(Service1).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(this, new object[name == "TimedEvent" ? 2 : 0]); }
            /// <summary>
            /// Reads the private timeID field, which the start test expects to be 1.
            /// </summary>
            public object TimeID { get { return typeof(Service1).GetField("timeID", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this); } }
        }

        static Service1Tests()
        {
            string dir = Path.Combine(Path.GetTempPath(), "weather-events-" + Guid.NewGuid());
            Directory.CreateDirectory(Path.Combine(dir, "Application"));
            // Mono's local event log keeps its logs under this directory. The Application folder
            // is created first so that the log the tests read already exists.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + dir);
        }

        // The times follow a comment, as a hand-written file may have.
        static void Config(string url, params string[] times)
        {
            // For example, times "00:00" and "23:59" give two Time elements.
            string items = string.Concat(times.Select(t => "<Time Value=\"" + t + "\"/>"));
            // With no times the Times element is left out entirely.
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WeatherServer.xml"),
                "<Weather Value=\"" + url + "\">" + (times.Length > 0 ? "<Times><!-- HH:mm -->" + items + "</Times>" : "") + "</Weather>");
        }

        // The event log entries that the action writes.
        static string[] Logged(Action action)
        {
            // Counting first lets the helper keep only the entries added during the action.
            int before = new EventLog("Application").Entries.Count;
            action();
            return new EventLog("Application").Entries.Cast<EventLogEntry>().Skip(before).Select(e => e.Message).ToArray();
        }

        static int FreePort()
        {
            // Port 0 lets the OS pick a free port. Stopping the probe releases it for the
            // listener.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        // Answers 200 on 127.0.0.1 and records each request's method.
        static HttpListener Listen(List<string> requests, out string url)
        {
            url = "http://127.0.0.1:" + FreePort() + "/weather/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            // Serves requests on a pool thread. Once the listener is disposed, GetContext throws
            // and the loop ends.
            Task.Run(() =>
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    lock (requests) requests.Add(context.Request.HttpMethod);
                    // Closing the response without setting a status sends 200 with an empty body.
                    context.Response.Close();
                }
            });
            return listener;
        }

        [Fact]
        public void StartReadsConfigAndPicksFirstLaterTime()
        {
            TestService service = new TestService();
            // Three times are written, so the log reports three periods. The first visit time is
            // 00:00, and timeID is expected to be 1.
            Config("http://127.0.0.1:8000/", "00:00", "23:59", "23:59");
            Assert.Equal(new[] { "天气服务启动", "访问网址为：http://127.0.0.1:8000/时间段个数：3", "首次访问时间为：00:00" }, Logged(service.Start));
            Assert.Equal(1, service.TimeID);

            // Without a Times element the count is 0 and no first-time message is logged.
            Config("http://127.0.0.1:8000/");
            Assert.Equal(new[] { "天气服务启动", "访问网址为：http://127.0.0.1:8000/时间段个数：0" }, Logged(new TestService().Start));
        }

        [Fact]
        public void StopLogs()
        {
            Assert.Equal(new[] { "天气服务停止" }, Logged(new TestService().Stop));
        }

        [Fact]
        public void CreateGetHttpResponseSendsGet()
        {
            List<string> requests = new List<string>();
            string url;
            using (Listen(requests, out url))
            using (HttpWebResponse response = Service1.CreateGetHttpResponse(url))
            {
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Equal(new[] { "GET" }, requests);
            }
            // An empty URL and a port with no listener must both return null instead of throwing.
            Assert.Null(Service1.CreateGetHttpResponse(""));
            Assert.Null(Service1.CreateGetHttpResponse("http://127.0.0.1:" + FreePort() + "/"));
        }

        [Fact]
        public void TimedEventCallsEachDueTimeOnceADay()
        {
            List<string> requests = new List<string>();
            string url;
            using (Listen(requests, out url))
            {
                TestService service = new TestService();
                // There are three identical times, so three ticks make three requests. A fourth
                // tick makes none.
                Config(url, "00:00", "00:00", "00:00");
                // Loads the config without Start, so no start messages are logged.
                service.Call("Getconfig");
                // TimedEvent receives two null arguments, standing in for sender and event data.
                Assert.Equal(new[] { "本次访问时间为：00:00" }, Logged(() => service.Call("TimedEvent")));
                Assert.Single(requests);
                service.Call("TimedEvent");
                service.Call("TimedEvent");
                Assert.Equal(3, requests.Count);
                // The day's last time is done: the next tick only logs the clock.
                Assert.Equal(new[] { DateTime.Now.ToString("HH:mm") }, Logged(() => service.Call("TimedEvent")));
                Assert.Equal(3, requests.Count);

                // Started after the day's last time, it waits for the next day too.
                service = new TestService();
                // The same config is used, and all its times fall at 00:00, which has already
                // passed today.
                service.Start();
                service.Call("TimedEvent");
                Assert.Equal(3, requests.Count);
            }
        }
    }
}
