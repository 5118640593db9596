/*
 * These tests start the plugin through Host and FrameworkApplication clicks, then check the
 * viewer's connection and settings, the log lines, the current tool and the overlays on the map.
 * Several tests change static state: the Viewer3DM.OnStart hook, the QueuedTask queue and
 * PluginArcGIS.INSTANCE. So they restore it or call Host.Reset before they rely on it.
 */
using System.IO;
using System.Threading;

using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using plugin_3dm_arcgispro;
using renvalio.mapping3d.sdk.viewer;
using Xunit;

namespace tests
{
    public class StartTests
    {
        [Fact]
        public void FirstClickStartsThePluginWithTheConfiguration()
        {
            // The configuration text mixes a valid "key = value" line with spaces, a line with an
            // empty key and a line without "=". Only the valid line and STARTUP_CRS are expected
            // to reach the settings.
            Viewer3DM viewer = Host.Start("viewer.quality = high\n=ignored\nno separator\n" + Constants.STARTUP_CRS + "=3395");

            Assert.Equal("ArcGIS Pro Plugin by Example Vendor", viewer.applicationName);
            Assert.True(viewer.connected);
            // The expected key order puts STARTUP_CRS first, even though it comes last in the
            // configuration text.
            Assert.Equal(new[] { Constants.STARTUP_CRS, "viewer.quality" }, viewer.settings.listKeys().toArray());
            Assert.Equal("3395", viewer.settings.get(Constants.STARTUP_CRS));
            Assert.Equal("high", viewer.settings.get("viewer.quality"));
            Assert.Contains("Read configuration 'viewer.quality' value 'high'", Host.Log());
            Assert.Contains("Created ArcGIS plugin", Host.Log());
        }

        [Fact]
        public void LayerSignalsWhileTheViewerStartsDoNotStopTheStart()
        {
            // The hook sends every layer signal while the viewer is still starting. The test
            // expects the start to finish anyway, and the one global point added here becomes the
            // only overlay.
            Viewer3DM.OnStart = starting =>
            {
                starting.globals.add(Host.Point(1, 1));
                foreach (Signal<string> signal in new[] { starting.onFootprintsChanged, starting.onFieldOfViewsChanged, starting.onMeasureStateChanged, starting.onGlobalsChanged }) signal.send("");
            };
            // OnStart is static, so the finally block clears it even when the start throws;
            // otherwise later tests would run the hook too.
            try { Host.Start(); }
            finally { Viewer3DM.OnStart = null; }

            Assert.Contains("Created ArcGIS plugin", Host.Log());
            Host.Until(() => Host.Overlays().Length == 1);
        }

        [Fact]
        public void ClicksQueuedBeforeThePluginExistsCreateOnlyOne()
        {
            Host.Reset();
            // The worker blocks the QueuedTask queue, so both clicks are queued before any plugin
            // creation can run. Releasing it and flushing lets the test check that one creation
            // happens, not two.
            ManualResetEventSlim worker = new ManualResetEventSlim();
            QueuedTask.Run(() => worker.Wait());

            FrameworkApplication.Click("plugin_3dm_arcgispro_ButtonPlugin");
            FrameworkApplication.Click("plugin_3dm_arcgispro_ButtonPlugin");
            worker.Set();
            Host.Flush();

            Assert.Equal(1, Host.Count("Creating ArcGIS plugin"));
            Assert.True(PluginArcGIS.INSTANCE.isReady());
        }

        [Fact]
        public void ModuleFromConfigDamlIsCurrentAndCanUnload()
        {
            Host.Start();

            Assert.Same(FrameworkApplication.FindModule("plugin_3dm_arcgispro_Module"), Module1.Current);
            Assert.True(FrameworkApplication.Close());
        }

        [Fact]
        public void PickRequestMakesThePickToolCurrentAndCancelChangesNothing()
        {
            Viewer3DM viewer = Host.Start();
            string tool = FrameworkApplication.CurrentTool;

            // A cancel that comes before any request must leave the current tool unchanged.
            viewer.onPickPositionCancelled.send("");
            Assert.Equal(tool, FrameworkApplication.CurrentTool);
            Assert.Contains("Got 'onPickPositionCancelled' signal", Host.Log());

            viewer.onPickPositionRequested.send("");
            Assert.Equal(ToolPickLocation.DAML_ID, FrameworkApplication.CurrentTool);
            Assert.True(ToolPickLocation.INSTANCE.pickPositionMode);
        }

        [Fact]
        public void AppStateIsWrittenAndHandedToTheNextStart()
        {
            // The state holds non-ASCII characters, so the written file must read back unchanged
            // with File.ReadAllText.
            Host.Start().onAppStateChanged.send("camera=1,2,3;place=Zürich€");
            Assert.Equal("camera=1,2,3;place=Zürich€", File.ReadAllText(Path.Combine(Host.AppData, "arcgispro_3dmc_app_state.ini")));

            // Only a start with keepAppState passes the saved state on; a plain start gets no
            // STARTUP_APP_STATE value.
            Assert.Equal("camera=1,2,3;place=Zürich€", Host.Start(keepAppState: true).settings.get(Constants.STARTUP_APP_STATE));
            Assert.Null(Host.Start().settings.get(Constants.STARTUP_APP_STATE));
        }

        [Fact]
        public void RestartReconnectsAndFetchesAllFourLayers()
        {
            Viewer3DM viewer = Host.Start();
            Host.Until(() => Host.Count("Requesting globals") == 1);
            // The viewer is marked disconnected and each of the four layers gets one object.
            // Reconnecting by click should then give 4 overlays: footprint, field of view, global
            // and measure object.
            viewer.connected = false;
            viewer.footprints.add(Host.Area(1, 1, 1));
            viewer.fieldOfViews.add(Host.Area(3, 3, 1));
            viewer.globals.add(Host.Point(5, 5));
            viewer.measureState = new MeasureState();
            viewer.measureState.mapObjects.add(Host.Point(6, 6));

            Host.Click("ButtonPlugin");

            Assert.True(viewer.connected);
            Host.Until(() => Host.Overlays().Length == 4);
        }

        [Fact]
        public void CloseStopsTheRefresh()
        {
            Viewer3DM viewer = Host.Start();
            Host.Until(() => Host.Count("Requesting globals") == 1);

            PluginArcGIS.INSTANCE.Close();
            viewer.globals.add(Host.Point(5, 5));
            viewer.onGlobalsChanged.send("");
            // Host.Until cannot wait for something that should never happen, so a fixed sleep
            // gives any refresh time to run before the count is checked.
            Thread.Sleep(1000);

            Assert.Equal(1, Host.Count("Requesting globals"));
            Assert.Empty(Host.Overlays());
        }
    }
}
