/*
 * Tests that start the plugin through Host against a fresh map view, make the in-process viewer
 * produce footprints, fields of view, globals or a measurement, then send the matching signal and
 * check the overlays ArcGIS Pro ends up showing. Expected coordinates come from degrees of WGS84
 * scaled to World Mercator metres, so Area(1, 1, 1) spans 111319.49 to 222638.98 m east. The later
 * tests call MapObjectOverlay and MapObjectLayer directly to check symbols, labels and overlay
 * reuse.
 */
using System.Linq;

using ArcGIS.Core.CIM;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Mapping;
using plugin_3dm_arcgispro;
using renvalio.mapping3d.sdk.viewer;
using Xunit;

namespace tests
{
    /// <summary>
    /// The viewer's objects on the map. The map shows 0 to 1000 km of World Mercator on 1000 pixels;
    /// one degree is 111319.49 m east and, at the equator, 110579.97 m north.
    /// </summary>
    public class MapTests
    {
        /// <summary>
        /// The map spans about 8.98 degrees east, so only the area at 1 degree is inside it at
        /// first; the one at 20 degrees (about 2226390 m) falls inside only after the extent is
        /// widened to 3000 km, and the wait for two overlays checks that the camera move makes the
        /// plugin fetch again.
        /// </summary>
        [Fact]
        public void FootprintsInsideTheExtentAreDrawnAndFollowTheCamera()
        {
            Viewer3DM viewer = Host.Start();
            viewer.footprints.add(Host.Area(1, 1, 1));
            viewer.footprints.add(Host.Area(20, 1, 1));

            Host.Send(viewer.onFootprintsChanged, "footprints");
            Envelope drawn = Assert.Single(Host.Overlays()).Geometry.Extent;
            // Area(1, 1, 1) starts at 1 degree, so XMin is one degree east and XMax is two
            // degrees, 2 × 111319.49.
            Assert.Equal(111319.49, drawn.XMin, 2);
            Assert.Equal(110579.97, drawn.YMin, 2);
            Assert.Equal(222638.98, drawn.XMax, 2);

            MapView.Active.Extent = new Envelope(0, 0, 3000000, 1000000, Host.Mercator);
            Host.Until(() => Host.Overlays().Length == 2);
        }

        /// <summary>
        /// The area's ring is reused as a line, and the stroke is expected to keep lineWidth 2 and
        /// to turn alpha 255 into 100, since CIM colours give alpha in percent.
        /// </summary>
        [Fact]
        public void FieldOfViewsAreDrawnAsLines()
        {
            Viewer3DM viewer = Host.Start();
            MapObject line = Host.Area(1, 1, 1);
            line.spatialLine = line.spatialArea;
            line.spatialArea = null;
            viewer.fieldOfViews.add(line);

            Host.Send(viewer.onFieldOfViewsChanged, "field-of-views");

            Overlay overlay = Assert.Single(Host.Overlays());
            Assert.Equal(3, ((Polyline)overlay.Geometry).Parts[0].Count);
            CIMStroke stroke = (CIMStroke)((CIMLineSymbol)overlay.Symbol.Symbol).SymbolLayers[0];
            Assert.Equal(2, stroke.Width);
            Assert.Equal(100, stroke.Color.Alpha);
        }

        /// <summary>
        /// A labelled point gives two overlays, one for its geometry and one for the label graphic;
        /// sending the signal again while the viewer has no measurement must leave both on the map.
        /// </summary>
        [Fact]
        public void MeasurementIsDrawnAndKeptWhenTheViewerHasNone()
        {
            Viewer3DM viewer = Host.Start();
            viewer.measureState = new MeasureState();
            viewer.measureState.mapObjects.add(Host.Point(1, 1, "12.5 m"));
            Host.Send(viewer.onMeasureStateChanged, "measurement");
            Assert.Equal(2, Host.Overlays().Length);

            viewer.measureState = null;
            Host.Send(viewer.onMeasureStateChanged, "measurement");

            // Exactly one overlay has a geometry, and it is the point at 1 degree east.
            Assert.Equal(111319.49, ((MapPoint)Host.Overlays().Select(o => o.Geometry).Single(g => g != null)).X, 2);
            Assert.Equal("12.5 m", ((CIMTextGraphic)Host.Overlays().Select(o => o.Graphic).Single(g => g != null)).Text);
        }

        [Fact]
        public void GlobalsAreDrawn()
        {
            Viewer3DM viewer = Host.Start();
            viewer.globals.add(Host.Area(1, 1, 1));
            viewer.globals.add(Host.Area(3, 3, 1));

            Host.Send(viewer.onGlobalsChanged, "globals");

            Assert.Equal(2, Host.Overlays().Count(o => o.Geometry is Polygon));
        }

        /// <summary>
        /// One footprint, one field of view, one measurement area and a labelled global point,
        /// which takes two overlays, make five in all.
        /// </summary>
        [Fact]
        public void HidingRemovesAllFourLayersAndShowingDrawsThemAgain()
        {
            Viewer3DM viewer = Host.Start();
            viewer.footprints.add(Host.Area(1, 1, 1));
            viewer.fieldOfViews.add(Host.Area(2, 2, 1));
            viewer.globals.add(Host.Point(3, 3, "global"));
            viewer.measureState = new MeasureState();
            viewer.measureState.mapObjects.add(Host.Area(4, 4, 1));
            Host.Until(() => Host.Overlays().Length == 5);

            PluginArcGIS.INSTANCE.doShowFootprints(false);
            Host.Until(() => Host.Overlays().Length == 0);

            PluginArcGIS.INSTANCE.doShowFootprints(true);
            Host.Until(() => Host.Overlays().Length == 5);
        }

        /// <summary>
        /// Invalid bounds must leave the extent at its 1000 km start; the bounds of (1, 2) and (2,
        /// 1) grow to 1 to 2 degrees on both axes, and the extent must then match them exactly.
        /// </summary>
        [Fact]
        public void ViewerZoomsToValidBoundsOnly()
        {
            Viewer3DM viewer = Host.Start();
            Bounds bounds = new Bounds("4326");
            viewer.onZoomToExtent.send(bounds);
            Host.Flush();
            Assert.Equal(1000000, MapView.Active.Extent.XMax);

            bounds.addXY(1, 2);
            bounds.addXY(2, 1);
            viewer.onZoomToExtent.send(bounds);
            Host.Flush();

            Envelope extent = MapView.Active.Extent;
            Assert.Equal(111319.49, extent.XMin, 2);
            Assert.Equal(110579.97, extent.YMin, 2);
            Assert.Equal(222638.98, extent.XMax, 2);
        }

        /// <summary>
        /// The new overlay is taken to be the last one on the active view.
        /// </summary>
        private static Overlay Draw(MapObject mapObject)
        {
            new MapObjectOverlay(mapObject, MapView.Active, true, null);
            return Host.Overlays().Last();
        }

        /// <summary>
        /// With area, line and point all set, the area is drawn; clearing the area gives the line,
        /// and clearing that gives the point.
        /// </summary>
        [Fact]
        public void OverlayDrawsAreaBeforeLineBeforePointAndSymbolPathsInPixels()
        {
            Host.Start();
            MapObject mapObject = Host.Area(1, 1, 1);
            mapObject.spatialLine = mapObject.spatialArea;
            mapObject.spatialPoint = Coordinate.fromXY("4326", 1, 1);

            Overlay drawn = Draw(mapObject);
            Assert.IsType<Polygon>(drawn.Geometry);
            CIMMultiLayerSymbol area = (CIMPolygonSymbol)drawn.Symbol.Symbol;
            Assert.Equal(2, ((CIMStroke)area.SymbolLayers[0]).Width);
            // The fill alpha 128 of 255 is expected as a percentage, about 50.2.
            Assert.Equal(128 / 255.0 * 100, ((CIMFill)area.SymbolLayers[1]).Color.Alpha, 6);

            mapObject.spatialArea = null;
            Assert.IsType<Polyline>(Draw(mapObject).Geometry);

            mapObject.spatialLine = null;
            mapObject.symbolSize = 18;
            mapObject.lineWidth = 9;
            Overlay point = Draw(mapObject);
            Assert.Equal(111319.49, ((MapPoint)point.Geometry).X, 2);
            CIMVectorMarker marker = (CIMVectorMarker)((CIMPointSymbol)point.Symbol.Symbol).SymbolLayers[0];
            // symbolSize 18 and lineWidth 9 are expected as 12 and 6, both two thirds of the given
            // value.
            Assert.Equal(12, marker.Size);
            CIMPolygonSymbol markerSymbol = (CIMPolygonSymbol)marker.MarkerGraphics[0].Symbol;
            Assert.Equal(6, ((CIMStroke)markerSymbol.SymbolLayers[0]).Width);
            // The red stroke and green fill come from the colours of Host.Area.
            Assert.Equal(255, ((CIMStroke)markerSymbol.SymbolLayers[0]).Color.R);
            Assert.Equal(255, ((CIMFill)markerSymbol.SymbolLayers[1]).Color.G);

            // Symbol path points are in pixels; the map has 1000 m per pixel, so the 10-pixel step
            // adds 10000 m east, and the expected YMin shows that pixel y grows downward on the
            // map.
            mapObject.symbolPath = new CoordinatePath();
            mapObject.symbolPath.parts.add(new CoordinatePart());
            mapObject.symbolPath.parts.get(0).points.add(Coordinate.fromXY("pixel", 0, 0));
            mapObject.symbolPath.parts.get(0).points.add(Coordinate.fromXY("pixel", 10, 0));
            mapObject.symbolPath.parts.get(0).points.add(Coordinate.fromXY("pixel", 10, 10));
            Envelope symbol = Draw(mapObject).Geometry.Extent;
            Assert.Equal(111319.49 + 10000, symbol.XMax, 2);
            Assert.Equal(110579.97 - 10000, symbol.YMin, 2);
        }

        /// <summary>
        /// An area's label must not be drawn. A point's label defaults to height 12 and no offset
        /// at the point itself, with a green of 255 that differs from the outline's 0.
        /// </summary>
        [Fact]
        public void LabelsOnlyForPointsWithFallbacksForPositionColourAndSize()
        {
            Host.Start();
            MapObject area = Host.Area(1, 1, 1);
            area.label = "area";
            Assert.Null(Draw(area).Graphic);

            MapObject point = Host.Point(1, 1, "point");
            CIMTextGraphic label = (CIMTextGraphic)Draw(point).Graphic;
            CIMTextSymbol text = (CIMTextSymbol)label.Symbol.Symbol;
            Assert.Equal("point", label.Text);
            Assert.Equal(111319.49, ((MapPoint)label.Shape).X, 2);
            Assert.Equal(new[] { 12, 0, 0, 255, 100.0 }, new[] { text.Height, text.OffsetX, text.OffsetY, ((CIMFill)text.Symbol.SymbolLayers[0]).Color.G, ((CIMFill)text.Symbol.SymbolLayers[0]).Color.Alpha });

            point.labelPosition = Coordinate.fromXY("pixel", 10, 20);
            point.labelColor = Color.fromRGBA(0, 10, 0, 255);
            point.labelFontSize = 9;
            text = (CIMTextSymbol)((CIMTextGraphic)Draw(point).Graphic).Symbol.Symbol;
            // A pixel position of (10, 20) is expected as offsets 7.5 and -15, that is 0.75 of
            // each value with y turned upward, and the given font size and colour replace the
            // defaults.
            Assert.Equal(new[] { 9, 7.5, -15, 10, 100.0 }, new[] { text.Height, text.OffsetX, text.OffsetY, ((CIMFill)text.Symbol.SymbolLayers[0]).Color.G, ((CIMFill)text.Symbol.SymbolLayers[0]).Color.Alpha });
        }

        /// <summary>
        /// Three points give three overlays; after an update to one area, the first overlay
        /// instance stays and now holds a polygon while the other two are gone, and a map object
        /// with no geometry leaves no overlay at all.
        /// </summary>
        [Fact]
        public void LayerReusesOverlaysByPositionAndDisposesTheRest()
        {
            Host.Start();
            MapObjectLayer layer = new MapObjectLayer("test", PluginArcGIS.INSTANCE);
            AList<MapObject> mapObjects = new AList<MapObject>(MapObject.TYPE);
            for (int n = 0; n < 3; n++) mapObjects.add(Host.Point(n, n));
            layer.update(mapObjects);
            layer.updateMapView(MapView.Active);
            Overlay first = Host.Overlays()[0];
            Assert.Equal(3, Host.Overlays().Length);

            mapObjects = new AList<MapObject>(MapObject.TYPE);
            mapObjects.add(Host.Area(1, 1, 1));
            layer.update(mapObjects);
            layer.updateMapView(MapView.Active);

            Assert.Same(first, Assert.Single(Host.Overlays()));
            Assert.IsType<Polygon>(first.Geometry);

            mapObjects = new AList<MapObject>(MapObject.TYPE);
            mapObjects.add(new MapObject());
            layer.update(mapObjects);
            layer.updateMapView(MapView.Active);
            Assert.Empty(Host.Overlays());
        }
    }
}
