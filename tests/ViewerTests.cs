/*
 * These tests create feature layers whose shapes carry WKID 3395 and start the viewer with them.
 * They then click the plugin's buttons, checking what reaches viewer.overlayObjects and which
 * features a measurement creates. Add and Refused are shared helpers: Add creates the test
 * features, and Refused checks that a refused measurement logs its reason once and leaves the
 * layer empty.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Editing;
using ArcGIS.Desktop.Mapping;
using renvalio.mapping3d.sdk.viewer;
using Xunit;

namespace tests
{
    /// <summary>
    /// Between the map and the viewer: selected features to the viewer, the measurement to a feature.
    /// </summary>
    public class ViewerTests
    {
        /// <summary>
        /// Creates one feature with only its SHAPE set. Features get object ids 1, 2, … in the
        /// order they are added, which is why later tests select ids 1 and 2.
        /// </summary>
        private static void Add(FeatureLayer layer, Geometry shape)
        {
            EditOperation edit = new EditOperation();
            edit.Create(layer, new Dictionary<string, object> { { "SHAPE", shape } });
            edit.Execute();
        }

        /// <summary>
        /// Writes each vertex as "x y", joined with ", ". This lets the test see whether a ring
        /// came back closed.
        /// </summary>
        private static string Points(CoordinatePart part) { return string.Join(", ", part.points.toArray().Select(c => c.x + " " + c.y)); }

        [Fact]
        public void SelectedFeaturesAreSentToTheViewerAndTheSelectionCleared()
        {
            FeatureLayer poles = new FeatureLayer("Poles", esriGeometryType.esriGeometryPoint, Host.Mercator);
            FeatureLayer parcels = new FeatureLayer("Parcels", esriGeometryType.esriGeometryPolygon, Host.Mercator);
            Viewer3DM viewer = Host.Start("", false, poles, parcels);
            Add(poles, MapPointBuilder.CreateMapPoint(1, 2, 3, Host.Mercator));
            // The multipoint is expected to split into one viewer object per point, with ids
            // Poles#2#0 and Poles#2#1.
            Add(poles, GeometryEngine.Instance.ImportFromWKT(WKTImportFlags.wktImportDefaults, "MULTIPOINT ((1 2), (3 4))", Host.Mercator));
            PolylineBuilder line = new PolylineBuilder(Host.Mercator);
            line.AddPart(new[] { new Coordinate3D(0, 0, 1), new Coordinate3D(1, 0, 1), new Coordinate3D(1, 1, 1) });
            line.AddPart(new[] { new Coordinate3D(5, 5, 0), new Coordinate3D(6, 6, 0) });
            Add(parcels, line.ToGeometry());
            PolygonBuilder polygon = new PolygonBuilder(Host.Mercator);
            polygon.AddPart(new[] { new Coordinate2D(0, 0), new Coordinate2D(2, 0), new Coordinate2D(2, 2) });
            Add(parcels, polygon.ToGeometry());
            poles.Select(1, 2);
            parcels.Select(1, 2);

            Host.Click("ButtonOverlays");

            MapObject[] sent = viewer.overlayObjects.toArray();
            // Ids are the layer name, then the object id, then the point index for multipoints.
            // Layers are sent in the order they were given to Host.Start.
            Assert.Equal(new[] { "Poles#1", "Poles#2#0", "Poles#2#1", "Parcels#1", "Parcels#2" }, sent.Select(o => o.objectId));
            Assert.Equal("POINT Z (1 2 3)", sent[0].spatialPoint.asWKT());
            Assert.Equal("POINT (3 4)", sent[2].spatialPoint.asWKT());
            Assert.Equal("3395", sent[2].spatialPoint.crs);
            Assert.Equal("MULTILINESTRING Z ((0 0 1, 1 0 1, 1 1 1), (5 5 0, 6 6 0))", sent[3].spatialLine.asPolylineWKT());
            Assert.Equal("3395", sent[3].spatialLine.crs);
            // The triangle had three vertices; the sent ring has four, because the first vertex is
            // repeated to close it.
            Assert.Equal("0 0, 2 0, 2 2, 0 0", Points(sent[4].spatialArea.parts.get(0)));
            Assert.Equal("3395", sent[4].spatialArea.crs);
            Assert.Empty(MapView.Active.Map.GetSelection());

            // With the selection cleared by the first click, a second click sends an empty overlay
            // list.
            Host.Click("ButtonOverlays");
            Assert.Equal(0, viewer.overlayObjects.size());
        }

        [Fact]
        public void MeasurementsAreSavedAsFeaturesOfTheSelectedLayer()
        {
            // There is one field of each numeric width, plus a string field, so the tests can
            // check how each text value is converted.
            Field[] fields = { new Field("NAME", FieldType.String), new Field("HEIGHT", FieldType.Double), new Field("AREA", FieldType.Single), new Field("COUNT", FieldType.Integer), new Field("LEVEL", FieldType.SmallInteger) };
            FeatureLayer points = new FeatureLayer("Points", esriGeometryType.esriGeometryPoint, Host.Mercator, fields);
            FeatureLayer lines = new FeatureLayer("Lines", esriGeometryType.esriGeometryPolyline, Host.Mercator, fields);
            FeatureLayer areas = new FeatureLayer("Areas", esriGeometryType.esriGeometryPolygon, Host.Mercator, fields);
            Viewer3DM viewer = Host.Start("default.attribute.value.NAME = survey\ndefault.attribute.value.OWNER = city\n", false, points, lines, areas);
            // Values are plain numbers with a dot whatever the user's culture; one that is not a number is skipped.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
            // Host.Area gives an area; moving that shape into spatialLine turns it into a line
            // measurement for the polyline layer.
            MapObject line = Host.Area(1, 1, 1);
            line.spatialLine = line.spatialArea;
            line.spatialArea = null;

            // Each case is a target layer, the measured object and the geometry type the saved
            // feature must have.
            foreach (var save in new[] { (points, Host.Point(1, 1), typeof(MapPoint)), (lines, line, typeof(Polyline)), (areas, Host.Area(1, 1, 1), typeof(Polygon)) })
            {
                viewer.measureState = new MeasureState();
                viewer.measureState.mapObjects.add(save.Item2);
                // LEVEL is set twice; the "n/a" value is not a number, so it is skipped and "2"
                // stays. OWNER has no field in these layers.
                foreach (string[] property in new[] { new[] { "HEIGHT", "12.5" }, new[] { "AREA", "3.25" }, new[] { "COUNT", "7.9" }, new[] { "LEVEL", "2" }, new[] { "LEVEL", "n/a" }, new[] { "OWNER", "x" } })
                    viewer.measureState.properties.add(new MeasureProperty { name = property[0], value = property[1] });
                Host.Send(viewer.onMeasureStateChanged, "measurement");
                // The measurement goes to the single selected layer, so the target layer is
                // selected before each click.
                MapView.Active.SelectLayers(save.Item1);

                Host.Click("ButtonMeasurements");

                RowCursor rows = save.Item1.GetTable().Search(null, false);
                Assert.True(rows.MoveNext());
                Feature feature = (Feature)rows.Current;
                Assert.False(rows.MoveNext());
                Assert.IsType(save.Item3, feature.GetShape());
                Assert.Equal(3395, feature.GetShape().SpatialReference.Wkid);
                // The value 111319.49 equals 6378137 × π / 180, which fits an input x of 1 degree
                // of longitude projected into the layer's 3395 coordinates.
                Assert.Equal(111319.49, feature.GetShape().Extent.XMin, 2);
                // The expected values are: NAME comes from the default.attribute.value setting;
                // HEIGHT is 12.5 as a double; AREA is 3.25f as a single. COUNT "7.9" becomes 7,
                // not 8. OWNER stays null, because neither its default "city" nor its property "x"
                // has a field to go to.
                Assert.Equal(new object[] { "survey", 12.5, 3.25f, 7, 2, null }, new[] { feature["NAME"], feature["HEIGHT"], feature["AREA"], feature["COUNT"], feature["LEVEL"], feature["OWNER"] });
            }
            // The culture is reset so that later tests run with the default culture.
            CultureInfo.DefaultThreadCurrentCulture = null;
        }

        /// <summary>
        /// Counts the reason in the log before the click and expects exactly one more after it. It
        /// also expects the layer to have no feature.
        /// </summary>
        private static void Refused(FeatureLayer layer, string reason)
        {
            int refusals = Host.Count(reason);
            Host.Click("ButtonMeasurements");
            Assert.Equal(refusals + 1, Host.Count(reason));
            Assert.False(layer.GetTable().Search(null, false).MoveNext());
        }

        [Fact]
        public void RefusedMeasurementsSaveNothing()
        {
            FeatureLayer points = new FeatureLayer("Points", esriGeometryType.esriGeometryPoint, Host.Mercator);
            Layer basemap = new Layer("Basemap", Host.Mercator);
            Viewer3DM viewer = Host.Start("", false, points, basemap);
            MapView.Active.SelectLayers(points);
            // The refusals follow the order of the checks: no measurement at all, then a measure
            // state with no object, then an area measurement on a point layer.
            Refused(points, "There is no current measurement");

            viewer.measureState = new MeasureState();
            Host.Send(viewer.onMeasureStateChanged, "measurement");
            Refused(points, "The measure state does not have a mapobject");

            viewer.measureState.mapObjects.add(Host.Area(1, 1, 1));
            Refused(points, "Cannot add a non-point measurement to a point layer");

            MapView.Active.SelectLayers();
            Refused(points, "There is no single selected layer to add to");
            // Selecting the same layer twice still counts as two selections, not a single layer.
            MapView.Active.SelectLayers(points, points);
            Refused(points, "There is no single selected layer to add to");
            MapView.Active.SelectLayers(basemap);
            Refused(points, "The current layer 'Basemap' is not a feature layer");
        }
    }
}
