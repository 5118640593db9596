/*
 * Hosts the 3D viewer inside ArcGIS Pro and keeps four map layers in step with it. The constructor
 * does its setup in a fixed order: logging, configuration and saved application state, viewer
 * start, signal subscriptions, then layers, updaters, a 250 ms polling timer and a camera
 * listener. Viewer signals and camera moves only mark updaters as stale, and doRefresh polls them.
 * The field-of-view updater, for one, then fetches its data and calls RequestMapUpdate, which
 * redraws all layers on ArcGIS Pro's worker thread. The remaining internal methods serve zooming,
 * position picking, measurement saving, overlays and layer visibility.
 */
using System;
using System.IO;
using System.Collections.Generic;

using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Core.Geometry;

using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Mapping;
using ArcGIS.Desktop.Mapping.Events;

using renvalio.mapping3d.sdk;
using renvalio.mapping3d.sdk.viewer;
using com.nordenia.tool.message;

namespace plugin_3dm_arcgispro
{
    class PluginArcGIS : SDKViewerApplication3DM
    {
        /// <summary>
        /// Read by the static timer callback and by ToolPickLocation; while it is null, doRefresh
        /// does nothing.
        /// </summary>
        internal static PluginArcGIS INSTANCE = null;

        /// <summary>
        /// Optional key=value file; if it is absent, the viewer starts with no configured entries.
        /// </summary>
        private static string CONFIG_FILENAME = "C:\\plugins\\plugin_arcpro.ini";

        private SDKViewerHost viewerHost;

        private MapObjectLayer footprintLayer;
        private MapObjectLayer fieldOfViewLayer;
        private MapObjectLayer measureLayer;
        private MapObjectLayer globalLayer;

        private UpdateFootprint footprintUpdater;
        private UpdateFieldOfView fieldOfViewUpdater;
        private UpdateMeasurement measurementUpdater;
        private UpdateGlobal globalUpdater;

        /// <summary>
        /// Fires every 250 ms on a thread-pool thread and drives doRefresh, so update checks run
        /// off the UI thread.
        /// </summary>
        System.Timers.Timer refreshTimer;

        /// <summary>
        /// Cached by getMapView; it stays null until an active map view is first found.
        /// </summary>
        MapView mapView0;

        public PluginArcGIS()
        {
            // Everything is inside one try: if a step fails, later fields such as the updaters and
            // the timer stay null, and the failure is only logged.
            try
            {
                string appdataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ExampleVendor");
                if (!Directory.Exists(appdataFolder)) Directory.CreateDirectory(appdataFolder);
                string logFile = Path.Combine(appdataFolder, "arcgispro_3dmc_log.txt");
                // A new StreamWriter on the path is created at every start, so the previous
                // session's log file is overwritten.
                Message.setLogFile(new StreamWriter(logFile));
                
                Message.WriteLine("Creating ArcGIS plugin");
                Message.WriteLine("Logging to file '" + logFile + "'");
                Message.WriteLine("Start time " + DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss"));
                Message.WriteLine("Machine name is '" + Environment.MachineName + "'");

                getMapView();

                // Both spatial references must exist before any coordinate is projected or built
                // in them, e.g. by ToolPickLocation or OnZoomToExtent2.
                MapObjects.VIEWER_CRS = SpatialReferenceBuilder.CreateSpatialReference(MapObjects.VIEWER_CRS_CODE);
                MapObjects.HOST_CRS = SpatialReferenceBuilder.CreateSpatialReference(MapObjects.HOST_CRS_CODE);

                Message.WriteLine("Reading configuration file '" + CONFIG_FILENAME + "'");
                AMap<string> configMap = readConfigurationFile();
                foreach (string key in configMap.listKeys().toArray()) Message.WriteLine("Read configuration '" + key + "' value '" + configMap.get(key) + "'");

                viewerHost = new SDKViewerHost();

                AMap<Object> settingsMap = new AMap<Object>(Collections.TYPE_OBJECT);

                String appState = readApplicationStateFile();
                if (appState != null) settingsMap.set(Constants.STARTUP_APP_STATE, appState);

                // Configuration entries are copied after the app state and startup CRS, so an
                // entry whose key equals one of those constants replaces it.
                settingsMap.set(Constants.STARTUP_CRS, MapObjects.CRS);
                foreach (string key in configMap.listKeys().toArray()) settingsMap.set(key, configMap.get(key));

                Message.WriteLine("Initializing viewer");
                viewerHost.InitializeViewer(this, settingsMap);
                Message.WriteLine("Initialized viewer");
                
                // Handlers are attached before StartViewer. A layer signal sent during startup,
                // before the updaters exist, is dropped: their first poll fetches every layer anyway.
                getViewer().onAppStateChanged.SignalEvent += OnAppStateChanged;
                getViewer().onFootprintsChanged.SignalEvent += OnFootprintsChanged;
                getViewer().onFieldOfViewsChanged.SignalEvent += OnFieldOfViewsChanged;
                getViewer().onMeasureStateChanged.SignalEvent += OnMeasureStateChanged;
                getViewer().onGlobalsChanged.SignalEvent += OnGlobalsChanged;
                getViewer().onZoomToExtent.SignalEvent += OnZoomToExtent;
                getViewer().onPickPositionRequested.SignalEvent += OnPickPositionRequested;
                getViewer().onPickPositionCancelled.SignalEvent += OnPickPositionCancelled;

                Message.WriteLine("Starting viewer");
                viewerHost.StartViewer();
                Message.WriteLine("Started viewer");

                Message.WriteLine("Creating map layers");
                footprintLayer = new MapObjectLayer("3D Mapping Footprints", this);
                fieldOfViewLayer = new MapObjectLayer("3D Mapping Field of Views", this);
                measureLayer = new MapObjectLayer("3D Mapping Measurements", this);
                globalLayer = new MapObjectLayer("3D Mapping Globals", this);

                Message.WriteLine("Creating map updaters");
                footprintUpdater = new UpdateFootprint(footprintLayer, this);
                fieldOfViewUpdater = new UpdateFieldOfView(fieldOfViewLayer, this);
                measurementUpdater = new UpdateMeasurement(measureLayer, this);
                globalUpdater = new UpdateGlobal(globalLayer, this);

                Message.WriteLine("Creating timer");
                refreshTimer = new System.Timers.Timer(250.0);
                refreshTimer.Elapsed += doRefresh;
                refreshTimer.AutoReset = true;
                refreshTimer.Enabled = true;

                Message.WriteLine("Adding mapview listener");
                // Subscribed last, because updatedMapCanvas calls the updaters without null
                // checks.
                MapViewCameraChangedEvent.Subscribe(updatedMapCanvas, false);

                Message.WriteLine("Created ArcGIS plugin");
            }
            catch (Exception e)
            {
                Message.WriteLine("Exception while creating ArcGIS plugin: " + e);
            }
        }

        /// <summary>
        /// Returns the view that was active on the first successful call and keeps it even if
        /// another view becomes active later. While none is found, it retries on each call and
        /// returns null.
        /// </summary>
        internal MapView getMapView()
        {
            if (mapView0 == null)
            {
                mapView0 = MapView.Active;
                if (mapView0 == null) Message.WriteLine("Failed to find an active mapview!"); 
                else Message.WriteLine("Found an active mapview");
            }
            return mapView0;
        }

        /// <summary>
        /// Stops polling only; the null-conditional covers a constructor that failed before
        /// creating the timer.
        /// </summary>
        public void Close()
        {
            refreshTimer?.Stop();
        }

        String SDKViewerApplication3DM.GetApplicationName()
        {
            return "ArcGIS Pro Plugin by Example Vendor";
        }

        public bool isReady()
        {
            return viewerHost.isViewerReady();
        }

        public Viewer3DM getViewer()
        {
            return viewerHost.GetViewer();
        }

        /// <summary>
        /// Splits each line at its first '=' and trims both sides, so "url = a=b" gives key "url"
        /// and value "a=b". Lines without '=' or starting with it are skipped, and " =x" is dropped
        /// because its trimmed key is empty. A missing file yields an empty map.
        /// </summary>
        internal AMap<string> readConfigurationFile()
        {
            AMap<string> map = new AMap<string>(Collections.TYPE_STRING);

            if (File.Exists(CONFIG_FILENAME))
            {
                string[] lines = File.ReadAllLines(CONFIG_FILENAME);
                if (lines == null) lines = new string[0];
                foreach (string line in lines)
                {
                    int sep = line.IndexOf("=");
                    if (sep > 0)
                    {
                        string key = line.Substring(0, sep).Trim();
                        string value = line.Substring(sep + 1).Trim();
                        if (key.Length > 0) map.set(key, value);
                    }
                }
            }

            return map;
        }

        /// <summary>
        /// Returns null when no state has been saved yet, in which case no startup app state is
        /// passed to the viewer.
        /// </summary>
        private string readApplicationStateFile()
        {
            string appdataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ExampleVendor");
            string stateFile = Path.Combine(appdataFolder, "arcgispro_3dmc_app_state.ini");

            if (!File.Exists(stateFile)) return null;

            string s = File.ReadAllText(stateFile);
            if (s != null) Message.WriteLine("Read app state (size " + s.Length + ") from '" + stateFile + "'");
            return s;
        }

        /// <summary>
        /// Called for every onAppStateChanged signal; FileMode.Create replaces any earlier file, so
        /// only the latest state is kept, and a null state leaves the file untouched.
        /// </summary>
        private void writeApplicationStateFile(string appState)
        {
            if (appState == null) return;

            // Creates the application data folder if not available
            string appdataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ExampleVendor");
            if (!Directory.Exists(appdataFolder)) Directory.CreateDirectory(appdataFolder);
            string stateFile = Path.Combine(appdataFolder, "arcgispro_3dmc_app_state.ini");

            Message.WriteLine("Writing app state (size " + appState.Length + ") to '" + stateFile + "'");
            FileStream stream = new FileStream(stateFile, FileMode.Create);
            // Written as UTF-8, the encoding in which readApplicationStateFile reads it back.
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(appState);
            stream.Write(bytes, 0, bytes.Length);
            stream.Close();
        }

        private void OnAppStateChanged(string appState)
        {
            Message.WriteLine("Got 'onAppStateChanged' signal (" + appState + ")");
            writeApplicationStateFile(appState);
        }

        /// <summary>
        /// Like the other layer handlers, this only marks the updater; fetching waits for the next
        /// doRefresh poll.
        /// </summary>
        private void OnFootprintsChanged(string message)
        {
            Message.WriteLine("Got 'onFootprintsChanged' signal");
            footprintUpdater?.updatedMapCanvas();
        }

        private void OnFieldOfViewsChanged(string message)
        {
            Message.WriteLine("Got 'onFieldOfViewsChanged' signal");
            fieldOfViewUpdater?.updatedViews();
        }

        private void OnMeasureStateChanged(string message)
        {
            Message.WriteLine("Got 'onMeasureStateChanged' signal");
            measurementUpdater?.updatedMeasurement();
        }

        private void OnGlobalsChanged(string message)
        {
            Message.WriteLine("Got 'onGlobalsChanged' signal");
            globalUpdater?.updatedGlobals();
        }

        private void OnZoomToExtent(Bounds bounds)
        {
            Message.WriteLine("Got 'onZoomToExtent' signal (" + bounds + ")");
            OnZoomToExtent2(bounds);
        }

        /// <summary>
        /// Builds the bounds as a rectangle in the viewer CRS with corners counter-clockwise from
        /// (minX, minY). For example, bounds 0..10 by 0..5 give (0,0), (10,0), (10,5), (0,5).
        /// Invalid bounds or no map view make the call a no-op.
        /// </summary>
        private void OnZoomToExtent2(Bounds bounds)
        {
            MapView mapView = getMapView();
            if (mapView == null) return;
            if (!bounds.valid) return;

            // Geometry building and the synchronous ZoomTo run on ArcGIS Pro's worker thread
            // through QueuedTask, which that ZoomTo overload requires.
            QueuedTask.Run(() =>
            {
                PolygonBuilder builder = new PolygonBuilder(MapObjects.VIEWER_CRS);
                List<Coordinate2D> corners = new List<Coordinate2D>();
                corners.Add(new Coordinate2D(bounds.minX, bounds.minY));
                corners.Add(new Coordinate2D(bounds.maxX, bounds.minY));
                corners.Add(new Coordinate2D(bounds.maxX, bounds.maxY));
                corners.Add(new Coordinate2D(bounds.minX, bounds.maxY));
                builder.AddPart(corners);
                Polygon polygon = builder.ToGeometry(); 
                mapView.ZoomTo(polygon);
            });
        }

        private void OnPickPositionRequested(string message)
        {
            Message.WriteLine("Got 'onPickPositionRequested' signal");
            OnPickPositionRequested2();
        }

        /// <summary>
        /// async void lets the signal handler return at once. The mode flag is set only after the
        /// tool switch has finished, and only if a ToolPickLocation has already been constructed.
        /// </summary>
        private async void OnPickPositionRequested2()
        {
            await FrameworkApplication.SetCurrentToolAsync(ToolPickLocation.DAML_ID);
            if (ToolPickLocation.INSTANCE != null) ToolPickLocation.INSTANCE.pickPositionMode = true;
        }

        private void OnPickPositionCancelled(string value)
        {
            Message.WriteLine("Got 'onPickPositionCancelled' signal");
        }

        /// <summary>
        /// The reason is logged before the guards, so a logged request may still be skipped when
        /// the viewer is not ready or no map view exists.
        /// </summary>
        internal void RequestMapUpdate(string reason)
        {
            Message.WriteLine("Requesting map redraw for reason '" + reason + "'");

            if (viewerHost == null) return;
            if (!viewerHost.isViewerReady()) return;
            MapView mapView = getMapView();
            if (mapView == null) return;

            // All four layers are redrawn together whichever updater asked. The task is not
            // awaited, so exceptions are caught inside it rather than by the caller.
            QueuedTask.Run(() =>
            {
                try
                {
                    footprintLayer.updateMapView(mapView);
                    fieldOfViewLayer.updateMapView(mapView);
                    measureLayer.updateMapView(mapView);
                    globalLayer.updateMapView(mapView);
                }
                catch (Exception e)
                {
                    Message.WriteLine("Exception during map update: " + e);
                }
            });
        }

        /// <summary>
        /// Camera moves of the cached view mark only footprints and field-of-views stale;
        /// measurement and global layers are not refreshed by panning or zooming.
        /// </summary>
        private void updatedMapCanvas(MapViewCameraChangedEventArgs obj)
        {
            MapView mapView = getMapView();
            if (mapView == null) return;
            if (obj.MapView == mapView)
            {
                footprintUpdater.updatedMapCanvas();
                fieldOfViewUpdater.updatedViews();
            }
        }

        /// <summary>
        /// Static because it is a timer handler: it reaches the plugin through INSTANCE and, once
        /// the viewer reports ready, asks each updater to fetch if its data is stale.
        /// </summary>
        private static void doRefresh(object source, System.Timers.ElapsedEventArgs e)
        {
            PluginArcGIS plugin = INSTANCE;
            if (plugin != null && plugin.viewerHost.isViewerReady())
            {
                plugin.footprintUpdater.checkForUpdates();
                plugin.fieldOfViewUpdater.checkForUpdates();
                plugin.measurementUpdater.checkForUpdates();
                plugin.globalUpdater.checkForUpdates();
            }
        }

        /// <summary>
        /// Reconnects the viewer only when the connection is gone, then marks all four layers stale
        /// so the next polls refetch everything.
        /// </summary>
        internal void restart()
        {
            if (!viewerHost.hasViewerConnection()) viewerHost.StartViewer();

            footprintUpdater.updatedMapCanvas();
            fieldOfViewUpdater.updatedViews();
            measurementUpdater.updatedMeasurement();
            globalUpdater.updatedGlobals();
        }

        /// <summary>
        /// Toggles all four layers despite its name, then redraws; while the viewer is not ready,
        /// the call is ignored.
        /// </summary>
        internal void doShowFootprints(bool visible)
        {
            if (viewerHost.isViewerReady())
            {
                footprintLayer.setVisible(visible);
                fieldOfViewLayer.setVisible(visible);
                measureLayer.setVisible(visible);
                globalLayer.setVisible(visible);

                RequestMapUpdate("toggled footprint visibility: " + visible);
            }
        }

        /// <summary>
        /// This method and doAddOverlays log any exception instead of letting it reach the calling
        /// command.
        /// </summary>
        internal void doSaveMeasurement()
        {
            try
            {
                Message.WriteLine("doSaveMeasurement");
                MapView mapView = getMapView();
                if (mapView == null) return;
                if (viewerHost.isViewerReady())
                {
                    measurementUpdater.doSaveMeasurement(mapView);
                }
            }
            catch (Exception e)
            {
                Message.WriteLine("Exception while saving measurement: " + e);
            }
        }

        internal void doAddOverlays()
        {
            try
            {
                Message.WriteLine("doAddOverlays");
                MapView mapView = getMapView();
                if (mapView == null) return;
                if (viewerHost.isViewerReady())
                {
                    Overlays.doAddOverlays(mapView, getViewer());
                }
            }
            catch (Exception e)
            {
                Message.WriteLine("Exception while adding overlays: " + e);
            }
        }
    }
}
