/*
 * Tests the static AI helper by putting a recording channel on the active telemetry configuration,
 * so each test can read the items sent and the flush count. Each test opens the client itself, and
 * Dispose closes it again after every test. The tests cover the context and properties that Open
 * sets, the parsing of "Key=Value; ..." strings, culture-independent metrics, calls made before
 * Open or after Close, and a second Open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using GenevaBrandVersion;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Xunit;

// AI holds one static client, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ApplicationInsightsHelper.Tests
{
    /// <summary>Keeps every item sent and counts flushes, in place of the SDK's default channel.</summary>
    class RecordingChannel : ITelemetryChannel
    {
        /// <summary>
        /// Items are kept in send order, so tests can index them by the order of their Track calls.
        /// </summary>
        public readonly List<ITelemetry> Items = new List<ITelemetry>();
        public int Flushes;
        public bool? DeveloperMode { get; set; }
        public string EndpointAddress { get; set; }
        public void Send(ITelemetry item) { Items.Add(item); }
        public void Flush() { Flushes++; }
        public void Dispose() { }
    }

    public class AITests : IDisposable
    {
        readonly RecordingChannel channel = new RecordingChannel();

        public AITests()
        {
            // The channel is set before the test body calls Open, so the client that Open creates
            // sends into this recorder.
            TelemetryConfiguration.Active.TelemetryChannel = channel;
        }

        public void Dispose()
        {
            // Without this, the next test would start with a client already open, and its own Open
            // would keep the old key, as SecondOpenKeepsFirstKeyUntilClose shows.
            AI.Close();
        }

        /// <summary>
        /// The default "Tier = Gold" has spaces around the equals sign, so the checks on it show
        /// that keys and values are trimmed.
        /// </summary>
        static void Open(string key = "key-1", string customproperties = "Region=EU; Tier = Gold")
        {
            AI.Open(key, version.LANTARIO_VER_FULL, version.LANTARIO_VER_BUILD, "SRV01", "Administrator", "", customproperties);
        }

        static IDictionary<string, string> Properties(ITelemetry item)
        {
            // The cast works for every item kind these tests produce: event, metric, exception and
            // page view.
            return ((ISupportProperties)item).Properties;
        }

        [Fact]
        public void OpenSetsSessionAndPropertiesOnEveryItem()
        {
            Open();
            // An instance that is collected while the application runs leaves the client open.
            new AI();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            AI.TrackPageView("Start");

            ITelemetry item = Assert.Single(channel.Items);
            Assert.Equal("key-1", item.Context.InstrumentationKey);
            // User.Id joins the user name, the machine name and the server argument with colons;
            // AccountId is the server alone.
            Assert.Equal(Environment.UserName + ":" + Environment.MachineName + ":SRV01", item.Context.User.Id);
            Assert.Equal("SRV01", item.Context.User.AccountId);
            Assert.True(Guid.TryParse(item.Context.Session.Id, out _));
            Assert.Equal(version.LANTARIO_VER_FULL, item.Context.Component.Version);
            IDictionary<string, string> properties = Properties(item);
            Assert.Equal(version.LANTARIO_VER_BUILD, properties["Build"]);
            Assert.Equal("Administrator", properties["UserType"]);
            Assert.Equal("EU", properties["Region"]);
            Assert.Equal("Gold", properties["Tier"]);
            // Screens are numbered from 1, and the test expects exactly one, so it assumes a
            // machine with a single display.
            Assert.Equal("1", properties["ScreenCount"]);
            Assert.True(int.Parse(properties["ScreenWidth1"]) > 0);
            Assert.True(int.Parse(properties["ScreenHeight1"]) > 0);
        }

        [Fact]
        public void TrackEventParsesPropertiesAndInvariantMetrics()
        {
            Open();
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // German formatting uses a comma as the decimal mark, so "1.5" yields 1.5 only if
            // metrics are parsed with the invariant culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                AI.TrackEvent("ReportRun", "Report=Monthly; Format = PDF", "Seconds=1.5; Pages = 12");
            }
            finally
            {
                // The culture is restored in finally, so a failed call cannot leave German
                // formatting for later tests.
                Thread.CurrentThread.CurrentCulture = culture;
            }

            EventTelemetry item = Assert.IsType<EventTelemetry>(Assert.Single(channel.Items));
            Assert.Equal("ReportRun", item.Name);
            Assert.Equal("Monthly", item.Properties["Report"]);
            Assert.Equal("PDF", item.Properties["Format"]);
            Assert.Equal(new Dictionary<string, double> { { "Seconds", 1.5 }, { "Pages", 12 } }, item.Metrics);
        }

        [Fact]
        public void TrackMetricExceptionAndPageViewSendOneItemEach()
        {
            Open();
            InvalidOperationException failure = new InvalidOperationException("failure");
            AI.TrackMetric("QueueLength", 3.5, "Queue=Print");
            AI.TrackException(failure);
            AI.TrackPageView("Start");

            Assert.Equal(3, channel.Items.Count);
            MetricTelemetry metric = Assert.IsType<MetricTelemetry>(channel.Items[0]);
            Assert.Equal("QueueLength", metric.Name);
            Assert.Equal(3.5, metric.Sum);
            Assert.Equal("Print", metric.Properties["Queue"]);
            Assert.Same(failure, Assert.IsType<ExceptionTelemetry>(channel.Items[1]).Exception);
            Assert.Equal("Start", Assert.IsType<PageViewTelemetry>(channel.Items[2]).Name);
        }

        [Fact]
        public void CloseFlushesAndLaterTrackCallsSendNothing()
        {
            Open();
            AI.Close();
            // Close flushed exactly once.
            Assert.Equal(1, channel.Flushes);

            AI.TrackPageView("Late");
            Assert.Empty(channel.Items);
        }

        [Fact]
        public void TrackBeforeOpenSendsNothing()
        {
            // Empty property and metric strings are used here because nothing may be sent before
            // Open, whatever the input.
            AI.TrackEvent("Early", "", "");
            AI.TrackMetric("Early", 1, "");
            AI.TrackException(new Exception());
            AI.TrackPageView("Early");
            Assert.Empty(channel.Items);
        }

        [Fact]
        public void SecondOpenKeepsFirstKeyUntilClose()
        {
            Open("key-1");
            // Opening again while already open is ignored. The page view still carries key-1, and
            // only the Open after Close switches to key-2.
            Open("key-2");
            AI.TrackPageView("Start");
            AI.Close();
            Open("key-2");
            AI.TrackPageView("Start");

            Assert.Equal(new[] { "key-1", "key-2" }, channel.Items.Select(item => item.Context.InstrumentationKey));
        }

        [Fact]
        public void BadMetricNumberDropsEveryMetricButNotTheEvent()
        {
            Open();
            // "slow" is not a number, so the whole metric string is dropped, including the valid
            // Pages=12, while the event and its properties are still sent.
            AI.TrackEvent("ReportRun", "Report=Monthly", "Pages=12; Seconds=slow");

            EventTelemetry item = Assert.IsType<EventTelemetry>(Assert.Single(channel.Items));
            Assert.Equal("Monthly", item.Properties["Report"]);
            Assert.Empty(item.Metrics);
        }

        [Fact]
        public void RepeatedOrNullPropertiesSendTheItemWithoutThem()
        {
            Open();
            // A key given twice drops every pair in that string, and a null metric string gives
            // empty metrics.
            AI.TrackEvent("ReportRun", "Report=Monthly; Report=Weekly", null);
            AI.TrackMetric("QueueLength", 3, "Queue=Print; Queue=Fax");
            AI.TrackMetric("QueueLength", 3, null);

            Assert.Equal(3, channel.Items.Count);
            Assert.False(Properties(channel.Items[0]).ContainsKey("Report"));
            Assert.Empty(((EventTelemetry)channel.Items[0]).Metrics);
            Assert.False(Properties(channel.Items[1]).ContainsKey("Queue"));
            // The duplicate string and the null string leave the same property set, which holds
            // only what Open added.
            Assert.Equal(Properties(channel.Items[1]), Properties(channel.Items[2]));
        }

        [Fact]
        public void RepeatedKeyInOpenCustomPropertiesDropsThemButOpenGoesOn()
        {
            // A repeated key drops the custom properties but not the rest of Open's work, so
            // UserType is still set.
            Open(customproperties: "Region=EU; Region=US");
            AI.TrackPageView("Start");

            IDictionary<string, string> properties = Properties(Assert.Single(channel.Items));
            Assert.False(properties.ContainsKey("Region"));
            Assert.Equal("Administrator", properties["UserType"]);
        }
    }
}
