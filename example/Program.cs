/*
 * Prints the product name and friendly version, then opens the telemetry helper with a key, the
 * full version and build, a server, a user type, a folder and custom properties. It sends one page
 * view, event, metric and exception, then closes the helper.
 */
using System;
using System.IO;
using ApplicationInsightsHelper;
using GenevaBrandVersion;

namespace Example
{
    class Program
    {
        static void Main()
        {
            Console.WriteLine(brand.LANTARIO_VER_PRODUCTNAME + " " + version.LANTARIO_VER_PRODUCTVERSION_FRIENDLY);

            // Where the telemetry goes is the SDK's setting APPLICATIONINSIGHTS_CONNECTION_STRING.
            AI.Open("00000000-0000-0000-0000-000000000000", version.LANTARIO_VER_FULL, version.LANTARIO_VER_BUILD,
                "SRV01", "Administrator", Path.GetTempPath(), "Region=EU; Tier=Gold");
            AI.TrackPageView("Start");
            // Properties and metrics are both passed as "Key=Value" pairs separated by semicolons.
            AI.TrackEvent("ReportRun", "Report=Monthly; Format=PDF", "Pages=12; Seconds=1.5");
            AI.TrackMetric("QueueLength", 3, "Queue=Print");
            try
            {
                throw new InvalidOperationException("Example failure");
            }
            catch (Exception ex)
            {
                AI.TrackException(ex);
            }
            // Close comes after every Track call, because the tests show it flushes the channel
            // and that later Track calls send nothing.
            AI.Close();
            Console.WriteLine("Telemetry sent");
        }
    }
}
