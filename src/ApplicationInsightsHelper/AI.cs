/*
 * Gathers telemetry about the user, machine, OS, screens, memory and processors into one shared
 * Application Insights client, then forwards events, metrics, exceptions and page views to it.
 * Open builds and fills the client only while the shared field is null, and Close flushes it and
 * sets it back to null. Each Track method does nothing until Open has run or after Close. Property
 * and metric strings use a "key=value;key=value" form, parsed by the same regular expression.
 * Failures while collecting or parsing are swallowed, so a failing probe leaves out its properties
 * instead of stopping Open.
 */
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Extensibility;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.VisualBasic.Devices;

namespace ApplicationInsightsHelper
{
    public class AI
    {
        /// <summary>
        /// The single client shared by every caller; null means not open, and it is the only state
        /// the Track methods depend on.
        /// </summary>
        static TelemetryClient tc;

        public AI() { }

        /// <summary>
        /// An instance finalized as the process shuts down flushes and clears the shared static
        /// client; one collected while the application runs leaves it open.
        /// </summary>
        ~AI()
        {
            if (Environment.HasShutdownStarted)
            {
                Close();
            }
        }

        public static void Open(string key, string version, string build, string servercode, string usertype, string cachedir, string customproperties)
        {
            // A second Open while a client exists changes nothing, even if it passes a different
            // key or properties; Close must run first.
            if (tc == null)
            {
                // Create a new client
                tc = new TelemetryClient();

                // Set the instumentation key to use for the application
                TelemetryConfiguration.Active.InstrumentationKey = key;
                tc.InstrumentationKey = key;

                // Client information
                tc.Context.User.Id = Environment.UserName + ":" + Environment.MachineName + ":" + servercode;
                tc.Context.User.AccountId = servercode;

                // Session information
                tc.Context.Session.Id = Guid.NewGuid().ToString();

                // Application version information
                tc.Context.Component.Version = version;

                // OS and device information
                bool bHaveOsInfo = false;
                // The WMI caption, the registry values and Environment.OSVersion fill these in
                // that order of preference.
                string OSCaption = "";
                string OSProductName = "";
                string OSVersion = "";
                string OSReleaseId = "";
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem");
                try
                {
                    // The caption gets the version appended, e.g. "<caption> 10.0.19045"; if
                    // several rows come back, the last one wins.
                    foreach (ManagementObject info in searcher.Get())
                    {
                        OSCaption = info["Caption"].ToString();
                        OSVersion = info["Version"].ToString();
                        OSCaption = OSCaption + " " + OSVersion;
                        bHaveOsInfo = true;
                    }
                }
                catch { }
                try
                {
                    using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", false))
                    {
                        if (regKey != null)
                        {
                            // If any value read here is missing, ToString on null throws, and the
                            // catch keeps whatever was read before it.
                            OSProductName = regKey.GetValue("ProductName").ToString();
                            // Replaces the WMI version with major.minor.build from the registry,
                            // while a caption already taken from WMI is kept.
                            OSVersion = regKey.GetValue("CurrentMajorVersionNumber").ToString() + "." + regKey.GetValue("CurrentMinorVersionNumber").ToString() + "." + regKey.GetValue("CurrentBuildNumber").ToString();
                            OSReleaseId = regKey.GetValue("ReleaseId").ToString();
                            if (OSCaption.Length == 0)
                            {
                                OSCaption = "Microsoft " + OSProductName + " " + OSVersion;
                            }
                            bHaveOsInfo = true;
                        }
                    }
                }
                catch { }
                // Used only when neither WMI nor the registry gave any data.
                if (!bHaveOsInfo)
                {
                    OSCaption = Environment.OSVersion.ToString();
                }
                tc.Context.Device.OperatingSystem = OSCaption;
                // These three are added outside a try; the client is new, so their keys cannot
                // already exist.
                tc.Context.Properties.Add("OSVersion", OSVersion);
                tc.Context.Properties.Add("OSProductName", OSProductName);
                tc.Context.Properties.Add("OSReleaseId", OSReleaseId);

                // Build number
                try
                {
                    // Properties.Add throws on a duplicate key, so a try wraps each group.
                    tc.Context.Properties.Add("Build", build);
                }
                catch { }

                // OS language
                try
                {
                    CultureInfo osCulture = CultureInfo.InstalledUICulture;
                    tc.Context.Properties.Add("OSLanguage", osCulture.EnglishName);
                    CultureInfo userCulture = Thread.CurrentThread.CurrentCulture;
                    tc.Context.Properties.Add("UserLanguage", userCulture.EnglishName);
                }
                catch { }

                // Display information
                try
                {
                    // Screens are numbered from 1, so two monitors give ScreenCount "2" plus
                    // ScreenWidth1, ScreenHeight1, ScreenWidth2 and ScreenHeight2.
                    Screen[] sc = Screen.AllScreens;
                    tc.Context.Properties.Add("ScreenCount", sc.Length.ToString());
                    int screencount = 1;
                    foreach (Screen s in sc)
                    {
                        tc.Context.Properties.Add("ScreenWidth" + screencount.ToString(), s.Bounds.Width.ToString());
                        tc.Context.Properties.Add("ScreenHeight" + screencount.ToString(), s.Bounds.Height.ToString());
                        screencount++;
                    }
                }
                catch { }

                // Form Factor
                try
                {
                    // The virtual-machine check runs first, so a virtual machine reporting a
                    // battery is still tagged "Virtual".
                    if (IsVirtualPC())
                    {
                        tc.Context.Properties.Add("FormFactor", "Virtual");
                    }
                    else if (SystemInformation.PowerStatus.BatteryChargeStatus == BatteryChargeStatus.NoSystemBattery)
                    {
                        tc.Context.Properties.Add("FormFactor", "Desktop");
                    }
                    else
                    {
                        tc.Context.Properties.Add("FormFactor", "Laptop");
                    }
                }
                catch { }

                // Memory information
                try
                {
                    ulong totalmemory = new ComputerInfo().TotalPhysicalMemory;
                    // The value is the total physical memory in bytes, not the free amount.
                    tc.Context.Properties.Add("AvailableMemory", totalmemory.ToString());
                }
                catch { }

                // System information\Processors[*].Instances
                try
                {
                    tc.Context.Properties.Add("ProcessorCount", Environment.ProcessorCount.ToString());
                    // First() throws when no processor row is returned; ProcessorCount has already
                    // been added by then.
                    ManagementObject mo = new ManagementObjectSearcher("select * from Win32_Processor").Get().Cast<ManagementObject>().First();
                    tc.Context.Properties.Add("ProcessorType", mo["Name"].ToString());
                }
                catch { }

                // ProcessorCoreCount
                try
                {
                    int coreCount = 0;
                    // Cores are summed over all processor rows, so two 4-core sockets give 8.
                    foreach (var item in new ManagementObjectSearcher("Select * from Win32_Processor").Get())
                    {
                        coreCount += int.Parse(item["NumberOfCores"].ToString());
                    }
                    tc.Context.Properties.Add("ProcessorCoreCount", coreCount.ToString());
                }
                catch { }

                // UserType
                try
                {
                    tc.Context.Properties.Add("UserType", usertype);
                }
                catch { }

                // Custom properties
                try
                {
                    // For "a = 1; b=2", the pattern yields a→1 and b→2 with spaces trimmed. A
                    // duplicate key makes ToDictionary throw, and a key that clashes with one
                    // added above makes Add throw. In either case the catch stops the rest of the
                    // custom properties.
                    foreach (KeyValuePair<string, string> keyValuePair in Regex.Matches(customproperties, @"\s*(.*?)\s*=\s*(.*?)\s*(;|$)")
                        .OfType<Match>().ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value))
                    {
                        tc.Context.Properties.Add(keyValuePair);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Safe to call when nothing is open; Flush is skipped and the field stays null.
        /// </summary>
        public static void Close()
        {
            tc?.Flush();
            // Gives the flushed items a second to be sent before the reference is dropped; every
            // caller of Close waits this long.
            Thread.Sleep(1000);
            tc = null;
        }

        private static bool IsVirtualPC()
        {
            // Case-insensitive test on the Model value, so "Virtual Machine" returns true. A null
            // Model throws here, and the caller's catch then omits FormFactor.
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_ComputerSystem");

            using (ManagementObjectCollection information = searcher.Get())
            {
                foreach (ManagementObject obj in information)
                {
                    if (obj["Model"].ToString().ToUpperInvariant().Contains("VIRTUAL"))
                        return true;
                }
            }
            return false;
        }


        public static void TrackEvent(string eventName, string properties, string metrics)
        {
            // Extract from supplied property string a dictionary
            Dictionary<string, string> dictProps;
            try
            {
                // A null input, or a key given twice, throws and falls back to an empty
                // dictionary. Text without "=" gives no match, and "a;b=2" becomes one key "a;b".
                dictProps = Regex.Matches(properties, @"\s*(.*?)\s*=\s*(.*?)\s*(;|$)")
                           .OfType<Match>().ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
            }
            catch
            {
                dictProps = new Dictionary<string, string>();
            }

            // Extract from supplied metrics string a dictionary
            Dictionary<string, double> dictMetrics;
            try
            {
                // Values are parsed with the invariant culture, so "load=1.5" gives 1.5; a single
                // value that fails to parse drops every metric, not just that one.
                dictMetrics = Regex.Matches(metrics, @"\s*(.*?)\s*=\s*(.*?)\s*(;|$)")
                           .OfType<Match>().ToDictionary(m => m.Groups[1].Value, m => double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture));
            }
            catch
            {
                dictMetrics = new Dictionary<string, double>();
            }

            // Before Open or after Close the event is silently dropped.
            tc?.TrackEvent(eventName, dictProps, dictMetrics);
        }

        public static void TrackMetric(string metricName, double value, string properties)
        {
            // Extract from supplied property string a dictionary
            Dictionary<string, string> dictProps;
            try
            {
                // Same parsing as TrackEvent: a null string or a duplicate key leaves the metric
                // with no properties.
                dictProps = Regex.Matches(properties, @"\s*(.*?)\s*=\s*(.*?)\s*(;|$)")
                           .OfType<Match>().ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
            }
            catch
            {
                dictProps = new Dictionary<string, string>();
            }

            tc?.TrackMetric(metricName, value, dictProps);
        }

        public static void TrackException(Exception ex)
        {
            tc?.TrackException(ex);
        }

        public static void TrackPageView(string pageName)
        {
            tc?.TrackPageView(pageName);
        }
    }
}
