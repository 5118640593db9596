// Stand-in for ArcGIS Pro's mapping API (ArcGIS.Desktop.Mapping), part of the host program that is
// not rebuilt: a map view with an extent, a client size in pixels and overlays, maps of feature
// layers with selections, map tools, and the camera changed event. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Mapping.Events;

namespace ArcGIS.Desktop.Mapping
{
    public class MapMember
    {
        public string Name { get; }

        internal MapMember(string name) { Name = name; }
    }

    public class Layer : MapMember
    {
        private readonly SpatialReference spatialReference;

        /// <summary>
        /// Host side: a layer that is not a feature layer, such as a basemap.
        /// </summary>
        public Layer(string name, SpatialReference spatialReference) : base(name) { this.spatialReference = spatialReference; }

        public SpatialReference GetSpatialReference() { return spatialReference; }
    }

    public class FeatureLayer : Layer
    {
        private readonly Table table;
        internal List<long> selection = new List<long>();

        public FeatureLayer(string name, esriGeometryType shapeType, SpatialReference spatialReference, params Field[] fields) : base(name, spatialReference)
        {
            ShapeType = shapeType;
            table = new Table(fields);
        }

        public esriGeometryType ShapeType { get; }

        public Table GetTable() { return table; }

        public Selection GetSelection() { return new Selection(table, selection); }

        /// <summary>
        /// Host side: the person selects these features.
        /// </summary>
        public void Select(params long[] objectIds) { selection = objectIds.ToList(); }
    }

    public class Map
    {
        private readonly List<Layer> layers;

        public Map(SpatialReference spatialReference, params Layer[] layers)
        {
            SpatialReference = spatialReference;
            this.layers = layers.ToList();
        }

        public SpatialReference SpatialReference { get; }

        /// <summary>
        /// The selected object ids of each layer that has a selection.
        /// </summary>
        public Dictionary<MapMember, List<long>> GetSelection()
        {
            return layers.OfType<FeatureLayer>().Where(layer => layer.selection.Count > 0).ToDictionary(layer => (MapMember)layer, layer => layer.selection.ToList());
        }

        public void ClearSelection()
        {
            foreach (FeatureLayer layer in layers.OfType<FeatureLayer>()) layer.selection = new List<long>();
        }
    }

    public class Camera
    {
        public double Scale { get; }

        internal Camera(double scale) { Scale = scale; }
    }

    /// <summary>
    /// What the map view draws on top of the map: a geometry with a symbol, or a graphic.
    /// Disposing it removes it from the view.
    /// </summary>
    public class Overlay : IDisposable
    {
        private readonly MapView mapView;

        public Geometry Geometry { get; internal set; }
        public CIMSymbolReference Symbol { get; internal set; }
        public CIMGraphic Graphic { get; internal set; }

        internal Overlay(MapView mapView) { this.mapView = mapView; }

        public void Dispose() { lock (mapView.overlays) mapView.overlays.Remove(this); }
    }

    public class MapView
    {
        public static MapView Active { get; set; }

        private Envelope extent;
        private readonly int width;
        private readonly int height;
        private List<Layer> selectedLayers = new List<Layer>();
        internal readonly List<Overlay> overlays = new List<Overlay>();

        /// <summary>
        /// Host side: a view of the map showing the extent on a client area of width by height pixels.
        /// </summary>
        public MapView(Map map, Envelope extent, int width, int height)
        {
            Map = map;
            this.extent = extent;
            this.width = width;
            this.height = height;
        }

        public Map Map { get; }

        /// <summary>
        /// Every change raises the camera changed event for this view.
        /// </summary>
        public Envelope Extent
        {
            get { return extent; }
            set
            {
                extent = value;
                MapViewCameraChangedEvent.Publish(new MapViewCameraChangedEventArgs(this));
            }
        }

        /// <summary>
        /// The map scale at 96 pixels per inch, for a map in metres.
        /// </summary>
        public Camera Camera { get { return new Camera(extent.Width / width * 96 / 0.0254); } }

        /// <summary>
        /// Client pixels from the top left corner, y down.
        /// </summary>
        public MapPoint ClientToMap(Point clientPoint)
        {
            return MapPointBuilder.CreateMapPoint(extent.XMin + clientPoint.X * extent.Width / width, extent.YMax - clientPoint.Y * extent.Height / height, Map.SpatialReference);
        }

        public Point MapToClient(MapPoint mapPoint)
        {
            return new Point((mapPoint.X - extent.XMin) * width / extent.Width, (extent.YMax - mapPoint.Y) * height / extent.Height);
        }

        /// <summary>
        /// The geometry's extent in the map's spatial reference becomes the view's extent.
        /// </summary>
        public bool ZoomTo(Geometry geometry)
        {
            Extent = GeometryEngine.Instance.Project(geometry, Map.SpatialReference).Extent;
            return true;
        }

        public Overlay[] Overlays { get { lock (overlays) return overlays.ToArray(); } }

        private IDisposable AddOverlay(Overlay overlay)
        {
            lock (overlays) overlays.Add(overlay);
            return overlay;
        }

        public IDisposable AddOverlay(Geometry geometry, CIMSymbolReference symbol)
        {
            return AddOverlay(new Overlay(this) { Geometry = geometry, Symbol = symbol });
        }

        public IDisposable AddOverlay(CIMGraphic graphic) { return AddOverlay(new Overlay(this) { Graphic = graphic }); }

        /// <summary>
        /// False for an overlay that is no longer on this view.
        /// </summary>
        public bool UpdateOverlay(IDisposable overlay, Geometry geometry, CIMSymbolReference symbol)
        {
            Overlay mapOverlay = overlay as Overlay;
            if (!Overlays.Contains(mapOverlay)) return false;
            mapOverlay.Geometry = geometry;
            mapOverlay.Symbol = symbol;
            return true;
        }

        public IReadOnlyList<Layer> GetSelectedLayers() { return selectedLayers.ToList(); }

        /// <summary>
        /// Host side: the person selects these layers in the contents pane.
        /// </summary>
        public void SelectLayers(params Layer[] layers) { selectedLayers = layers.ToList(); }
    }

    public enum SketchGeometryType { Point, Line, Polygon, Rectangle }

    public enum SketchOutputMode { Map, Screen }

    public class MapViewMouseButtonEventArgs
    {
        public MouseButton ChangedButton { get; }
        public bool Handled { get; set; }
        public Point ClientPoint { get; }
    }

    /// <summary>
    /// A tool on the map view. Mouse presses are WPF events, which do not reach it here.
    /// </summary>
    public abstract class MapTool
    {
        protected bool IsSketchTool { get; set; }
        protected SketchGeometryType SketchType { get; set; }
        protected SketchOutputMode SketchOutputMode { get; set; }

        protected virtual void OnToolMouseDown(MapViewMouseButtonEventArgs e) { }

        protected virtual Task HandleMouseDownAsync(MapViewMouseButtonEventArgs e) { return Task.CompletedTask; }
    }
}

namespace ArcGIS.Desktop.Mapping.Events
{
    public class MapViewCameraChangedEventArgs
    {
        public MapView MapView { get; }

        internal MapViewCameraChangedEventArgs(MapView mapView) { MapView = mapView; }
    }

    public static class MapViewCameraChangedEvent
    {
        private static readonly List<Action<MapViewCameraChangedEventArgs>> subscribers = new List<Action<MapViewCameraChangedEventArgs>>();

        public static void Subscribe(Action<MapViewCameraChangedEventArgs> action, bool keepSubscriberAlive)
        {
            lock (subscribers) subscribers.Add(action);
        }

        internal static void Publish(MapViewCameraChangedEventArgs args)
        {
            Action<MapViewCameraChangedEventArgs>[] actions;
            lock (subscribers) actions = subscribers.ToArray();
            foreach (Action<MapViewCameraChangedEventArgs> action in actions) action(args);
        }
    }
}
