using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using com.nordenia.tool.message;
using plugin_3dm_arcgispro;
using renvalio.mapping3d.sdk.viewer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
    /// <summary>
    /// Plays ArcGIS Pro: loads the add-in from its Config.daml, opens a World Mercator map view and
    /// clicks the add-in's buttons.
    /// </summary>
    static class Host
    {
        internal static readonly SpatialReference WGS84 = SpatialReferenceBuilder.CreateSpatialReference(4326);
        internal static readonly SpatialReference Mercator = SpatialReferenceBuilder.CreateSpatialReference(3395);
        internal static readonly string AppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ExampleVendor");
        private static bool loaded = false;

        /// <summary>
        /// Starts a new plugin by a click of ButtonPlugin with this config file and map, and returns its viewer.
        /// </summary>
        internal static Viewer3DM Start(string config = "", bool keepAppState = false, params Layer[] layers)
        {
            Reset(config, keepAppState, layers);
            Click("ButtonPlugin");
            return Viewer3DM.Current;
        }

        /// <summary>
        /// Stops the running plugin and sets up the config file, the app state and the map for the next start.
        /// </summary>
        internal static void Reset(string config = "", bool keepAppState = false, params Layer[] layers)
        {
            if (!loaded) FrameworkApplication.LoadAddIn(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config.daml"));
            loaded = true;
            if (PluginArcGIS.INSTANCE != null) PluginArcGIS.INSTANCE.Close();
            PluginArcGIS.INSTANCE = null;
            Message.setLogFile(null);
            File.WriteAllText("C:\\plugins\\plugin_arcpro.ini", config);
            if (!keepAppState) File.Delete(Path.Combine(AppData, "arcgispro_3dmc_app_state.ini"));
            MapView.Active = new MapView(new Map(Mercator, layers), new Envelope(0, 0, 1000000, 1000000, Mercator), 1000, 1000);
        }

        /// <summary>
        /// Clicks the button and waits for what the click queued.
        /// </summary>
        internal static void Click(string button)
        {
            Assert.True(FrameworkApplication.Click("plugin_3dm_arcgispro_" + button));
            Flush();
        }

        internal static void Until(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), "timed out");
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Sends the viewer's signal and waits until the plugin has fetched and drawn the layer again.
        /// </summary>
        internal static void Send(Signal<string> signal, string layer)
        {
            int redraws = Count("reason 'updated " + layer + "'");
            signal.send("");
            Until(() => Count("reason 'updated " + layer + "'") > redraws);
            Flush();
        }

        /// <summary>
        /// Waits until ArcGIS Pro's worker thread has done what was queued so far.
        /// </summary>
        internal static void Flush() { QueuedTask.Run(() => { }).Wait(); }

        internal static int Count(string text) { return Log().Split(new[] { text }, StringSplitOptions.None).Length - 1; }

        internal static Overlay[] Overlays() { return MapView.Active.Overlays; }

        /// <summary>
        /// A polygon in WGS84 over the corners (x, y) to (x + size, y + size).
        /// </summary>
        internal static MapObject Area(double x, double y, double size)
        {
            CoordinatePart ring = new CoordinatePart();
            foreach (double[] p in new[] { new[] { x, y }, new[] { x + size, y }, new[] { x + size, y + size }, new[] { x, y + size } })
                ring.points.add(Coordinate.fromXY("4326", p[0], p[1]));
            CoordinatePath path = new CoordinatePath { crs = "4326" };
            path.parts.add(ring);
            return new MapObject { spatialArea = path, color = Color.fromRGBA(255, 0, 0, 255), fillColor = Color.fromRGBA(0, 255, 0, 128), lineWidth = 2 };
        }

        internal static MapObject Point(double x, double y, string label = null)
        {
            return new MapObject { spatialPoint = Coordinate.fromXY("4326", x, y), color = Color.fromRGBA(0, 0, 255, 255), fillColor = Color.fromRGBA(255, 255, 0, 255), symbolSize = 18, lineWidth = 9, label = label };
        }

        internal static string Log()
        {
            using (StreamReader reader = new StreamReader(new FileStream(Path.Combine(AppData, "arcgispro_3dmc_log.txt"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }
    }
}
