// Stand-in for the 3D mapping viewer, which is a renderer in its own process and is not rebuilt
// here. This plain in-process viewer holds what a person at the viewer would produce (footprints,
// fields of view, globals, the measurement) and records what it is sent (overlay objects, pick and
// focus positions, startup settings). Whoever plays that person sets the first and sends the signals.
using System;
using System.Linq;

using renvalio.mapping3d.sdk.viewer;

namespace renvalio.mapping3d.sdk
{
    public interface SDKViewerApplication3DM
    {
        string GetApplicationName();
    }

    public class SDKViewerHost
    {
        private Viewer3DM viewer;

        /// <summary>
        /// Creates the viewer with the startup settings; it asks the application for its name.
        /// </summary>
        public void InitializeViewer(SDKViewerApplication3DM application, AMap<Object> settings)
        {
            viewer = new Viewer3DM(application.GetApplicationName(), settings);
            Viewer3DM.Current = viewer;
        }

        public void StartViewer()
        {
            viewer.connected = true;
            if (Viewer3DM.OnStart != null) Viewer3DM.OnStart(viewer);
        }

        public bool isViewerReady() { return viewer != null && viewer.connected; }

        public bool hasViewerConnection() { return viewer != null && viewer.connected; }

        public Viewer3DM GetViewer() { return viewer; }
    }
}

namespace renvalio.mapping3d.sdk.viewer
{
    public class Signal<T>
    {
        public event Action<T> SignalEvent;

        /// <summary>
        /// Sent by the person at the viewer.
        /// </summary>
        public void send(T value)
        {
            Action<T> handlers = SignalEvent;
            if (handlers != null) handlers(value);
        }
    }

    public class Viewer3DM
    {
        /// <summary>
        /// The viewer that was initialized last, for the person at the viewer.
        /// </summary>
        public static Viewer3DM Current;

        /// <summary>
        /// What the person at the viewer does while it starts, such as sending signals.
        /// </summary>
        public static Action<Viewer3DM> OnStart;

        public readonly Signal<string> onAppStateChanged = new Signal<string>();
        public readonly Signal<string> onFootprintsChanged = new Signal<string>();
        public readonly Signal<string> onFieldOfViewsChanged = new Signal<string>();
        public readonly Signal<string> onMeasureStateChanged = new Signal<string>();
        public readonly Signal<string> onGlobalsChanged = new Signal<string>();
        public readonly Signal<string> onPickPositionRequested = new Signal<string>();
        public readonly Signal<string> onPickPositionCancelled = new Signal<string>();
        public readonly Signal<Bounds> onZoomToExtent = new Signal<Bounds>();

        // What the person at the viewer produces.
        public AList<MapObject> footprints = new AList<MapObject>(MapObject.TYPE);
        public AList<MapObject> fieldOfViews = new AList<MapObject>(MapObject.TYPE);
        public AList<MapObject> globals = new AList<MapObject>(MapObject.TYPE);
        public MeasureState measureState = null;

        // What the viewer was given and sent; the connection ends when the person closes the viewer.
        public readonly string applicationName;
        public readonly AMap<Object> settings;
        public AList<MapObject> overlayObjects = new AList<MapObject>(MapObject.TYPE);
        public Coordinate pickPosition;
        public Coordinate focusPosition;
        public bool connected = false;

        internal Viewer3DM(string applicationName, AMap<Object> settings)
        {
            this.applicationName = applicationName;
            this.settings = settings;
        }

        public void setPickPosition(Coordinate coordinate) { pickPosition = coordinate; }

        public void setFocusPosition(Coordinate coordinate) { focusPosition = coordinate; }

        /// <summary>
        /// The footprints whose every coordinate lies inside the bounds.
        /// </summary>
        public Promise<AList<MapObject>> getFootprints2D(Bounds bounds, double scale)
        {
            AList<MapObject> inside = new AList<MapObject>(MapObject.TYPE);
            foreach (MapObject footprint in footprints.toArray())
            {
                if (footprint.coordinates().All(bounds.contains)) inside.add(footprint);
            }
            return new Promise<AList<MapObject>>(inside);
        }

        public AList<MapObject> getFieldOfViews2D() { return fieldOfViews; }

        public AList<MapObject> getGlobals() { return globals; }

        public MeasureState getMeasureState() { return measureState; }

        public void addOverlayObjects(AList<MapObject> mapObjects)
        {
            foreach (MapObject mapObject in mapObjects.toArray()) overlayObjects.add(mapObject);
        }

        public void clearOverlayObjects() { overlayObjects = new AList<MapObject>(MapObject.TYPE); }
    }
}
