// The start: plays ArcGIS Pro and the person at the viewer, and prints what each job produced.
// It reaches the add-in only as ArcGIS Pro does: by its Config.daml ids, clicks and viewer signals.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Editing;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Mapping;
using renvalio.mapping3d.sdk.viewer;

/// <summary>
/// Each step acts as the host or the person at the viewer, then prints what the add-in left behind.
/// The steps share one MapView, one viewer and the two layers, so their order matters: the
/// selection, measurement and restart steps rely on the viewer and the overlays set up before them.
/// </summary>
static class Program
{
    /// <summary>
    /// The map, both layers and the host's own feature shapes use this spatial reference, so the
    /// extents and coordinates printed for them are in its metres, while the viewer's objects below
    /// are built in Constants.CRS_WGS84 degrees.
    /// </summary>
    static readonly SpatialReference Mercator = SpatialReferenceBuilder.CreateSpatialReference(3395);

    /// <summary>
    /// Polls the condition every 50 ms for up to 10 seconds. A timeout only prints a note and
    /// returns, so the run goes on and the later output shows whatever state was reached.
    /// </summary>
    static void Wait(string what, Func<bool> condition)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!condition() && watch.Elapsed.TotalSeconds < 10) Thread.Sleep(50);
        // The condition is tested once more after the loop, so one that turned true right at the
        // deadline is not reported as given up.
        if (!condition()) Console.WriteLine("  (gave up waiting for " + what + ")");
    }

    /// <summary>
    /// At most three decimals in the invariant culture, so the output does not depend on the
    /// machine's locale: 1.23456 gives "1.235", and 150000 gives "150000".
    /// </summary>
    static string Text(double value) { return value.ToString("0.###", CultureInfo.InvariantCulture); }

    /// <summary>
    /// A point prints its coordinates. Any other geometry prints its lower-cased type name and the
    /// corners of its extent, such as "polygon within (300000 300000) to (400000 400000)" for the
    /// parcel below.
    /// </summary>
    static string Describe(Geometry geometry)
    {
        if (geometry is MapPoint) return "point (" + Text(((MapPoint)geometry).X) + " " + Text(((MapPoint)geometry).Y) + ")";
        Envelope extent = geometry.Extent;
        return geometry.GetType().Name.ToLower() + " within (" + Text(extent.XMin) + " " + Text(extent.YMin) + ") to (" + Text(extent.XMax) + " " + Text(extent.YMax) + ")";
    }

    static void PrintOverlays(string heading)
    {
        Overlay[] overlays = MapView.Active.Overlays;
        Console.WriteLine(heading + ": " + overlays.Length + " overlays on the map");
        foreach (Overlay overlay in overlays)
        {
            // Label graphics print their text and the place of their shape; the others print their
            // geometry.
            if (overlay.Graphic is CIMTextGraphic) Console.WriteLine("  label '" + ((CIMTextGraphic)overlay.Graphic).Text + "' at " + Describe(((CIMTextGraphic)overlay.Graphic).Shape));
            else Console.WriteLine("  " + Describe(overlay.Geometry));
        }
    }

    /// <summary>
    /// A square from (x0, y0) to (x0 + size, y0 + size) in WGS84 degrees, as a four-point ring
    /// whose first point is not repeated. Area(1, 1, 1, ...) gives the corners (1 1), (2 1), (2 2)
    /// and (1 2). The outline is opaque red and the fill is red at alpha 64 of 255.
    /// </summary>
    static MapObject Area(double x0, double y0, double size, string label)
    {
        CoordinatePart ring = new CoordinatePart { crs = Constants.CRS_WGS84 };
        foreach (double[] p in new[] { new[] { x0, y0 }, new[] { x0 + size, y0 }, new[] { x0 + size, y0 + size }, new[] { x0, y0 + size } })
            ring.points.add(Coordinate.fromXY(Constants.CRS_WGS84, p[0], p[1]));
        CoordinatePath path = new CoordinatePath { crs = Constants.CRS_WGS84 };
        path.parts.add(ring);
        return new MapObject { spatialArea = path, color = Color.fromRGBA(255, 0, 0, 255), fillColor = Color.fromRGBA(255, 0, 0, 64), lineWidth = 2, label = label };
    }

    static MapObject Point(double x, double y, string label)
    {
        return new MapObject { spatialPoint = Coordinate.fromXY(Constants.CRS_WGS84, x, y), color = Color.fromRGBA(0, 0, 0, 255), fillColor = Color.fromRGBA(255, 255, 0, 255), symbolSize = 18, lineWidth = 1, label = label };
    }

    /// <summary>
    /// Creates the feature through an EditOperation, as an add-in would. It then scans the whole
    /// table and returns the id of the last row. The stub table numbers rows 1, 2, 3 in order of
    /// adding, so this is the new feature's id, and 0 if the table is empty.
    /// </summary>
    static long AddFeature(FeatureLayer layer, Geometry shape, string name)
    {
        EditOperation edit = new EditOperation { Name = "host data" };
        edit.Create(layer, new Dictionary<string, object> { { "SHAPE", shape }, { "NAME", name } });
        edit.Execute();
        RowCursor cursor = layer.GetTable().Search(null, false);
        long objectId = 0;
        while (cursor.MoveNext()) objectId = cursor.Current.GetObjectID();
        return objectId;
    }

    static void Main()
    {
        // Written before the add-in loads. STATUS is one of the Poles fields printed after the
        // measurement is saved.
        File.WriteAllText("C:\\plugins\\plugin_arcpro.ini", "default.attribute.value.STATUS = surveyed\n");
        // Config.daml is looked for next to the executable. Its ids become the names that Click
        // uses below, and each plug-in object is created on its first use.
        FrameworkApplication.LoadAddIn(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config.daml"));

        // HEIGHT matches the name of the measurement property sent by the viewer below.
        FeatureLayer points = new FeatureLayer("Poles", esriGeometryType.esriGeometryPoint, Mercator,
            new Field("NAME", FieldType.String), new Field("STATUS", FieldType.String), new Field("HEIGHT", FieldType.Double));
        FeatureLayer parcels = new FeatureLayer("Parcels", esriGeometryType.esriGeometryPolygon, Mercator, new Field("NAME", FieldType.String));
        // This is the first row of the Poles table, so it gets id 1.
        long pole = AddFeature(points, MapPointBuilder.CreateMapPoint(150000, 250000, Mercator), "pole 1");
        PolygonBuilder parcel = new PolygonBuilder(Mercator);
        // A triangle whose ring is not closed, given in Mercator metres. It is the parcels table's
        // first row, so parcelId is also 1.
        parcel.AddPart(new[] { new Coordinate2D(300000, 300000), new Coordinate2D(400000, 300000), new Coordinate2D(400000, 400000) });
        long parcelId = AddFeature(parcels, parcel.ToGeometry(), "parcel 1");
        // The view shows 0 to 1,200,000 m on 1000 by 1000 pixels, which is 1200 m per pixel. It
        // must be active before any click, because the waits and prints below read MapView.Active.
        MapView.Active = new MapView(new Map(Mercator, points, parcels), new Envelope(0, 0, 1200000, 1200000, Mercator), 1000, 1000);

        Console.WriteLine("Start: click ButtonPlugin");
        FrameworkApplication.Click("plugin_3dm_arcgispro_ButtonPlugin");
        // The add-in's viewer must exist and report connected before the viewer side can be
        // played.
        Wait("the viewer", () => Viewer3DM.Current != null && Viewer3DM.Current.connected);
        Viewer3DM viewer = Viewer3DM.Current;
        Console.WriteLine("  the viewer '" + viewer.applicationName + "' started with settings "
            + string.Join(", ", viewer.settings.listKeys().toArray().Select(key => key + "=" + viewer.settings.get(key))));

        Console.WriteLine("The viewer has two footprints (one far outside the map), a field of view, a global and a point measurement");
        // The lists are filled first and the change signals sent afterwards, so each signal finds
        // its list complete.
        viewer.footprints.add(Area(1, 1, 1, "footprint inside"));
        viewer.footprints.add(Area(60, 60, 1, "footprint outside"));
        viewer.fieldOfViews.add(Area(3, 3, 0.5, null));
        viewer.globals.add(Point(5, 5, "global"));
        MeasureState measurement = new MeasureState();
        measurement.mapObjects.add(Point(2, 8, "measured point"));
        measurement.properties.add(new MeasureProperty { name = "HEIGHT", label = "Height", value = "12.5", unit = "m" });
        viewer.measureState = measurement;
        viewer.onFootprintsChanged.send("");
        viewer.onFieldOfViewsChanged.send("");
        viewer.onGlobalsChanged.send("");
        viewer.onMeasureStateChanged.send("");
        // If the add-in draws a different number of overlays, the wait gives up after 10 s and the
        // print shows what is actually there.
        Wait("the overlays", () => MapView.Active.Overlays.Length == 6);
        PrintOverlays("  the viewer's objects");

        Console.WriteLine("Hide the layers: click ButtonFootprints (its WPF icons don't load under Mono; the tests hide and show the layers)");
        FrameworkApplication.Click("plugin_3dm_arcgispro_ButtonFootprints");

        Console.WriteLine("The viewer zooms the map to 1..2 degrees");
        Bounds bounds = new Bounds(Constants.CRS_WGS84);
        bounds.addXY(1, 1);
        bounds.addXY(2, 2);
        viewer.onZoomToExtent.send(bounds);
        // Two degrees of longitude are about 222,639 m in World Mercator. That is well under
        // 1,000,000, while the starting extent reaches 1,200,000, so this test tells that the zoom
        // took effect.
        Wait("the zoom", () => MapView.Active.Extent.XMax < 1000000);
        Console.WriteLine("  map extent " + Describe(MapView.Active.Extent));

        Console.WriteLine("Send the selection: a pole and a parcel selected, click ButtonOverlays");
        // Select replaces a layer's selection, so both features are selected when the button is
        // clicked.
        points.Select(pole);
        parcels.Select(parcelId);
        FrameworkApplication.Click("plugin_3dm_arcgispro_ButtonOverlays");
        Wait("the overlay objects", () => viewer.overlayObjects.size() > 0);
        foreach (MapObject mapObject in viewer.overlayObjects.toArray())
            Console.WriteLine("  viewer overlay '" + mapObject.objectId + "': " + (mapObject.spatialPoint != null ? mapObject.spatialPoint.asWKT() : mapObject.spatialArea.asPolygonWKT()));
        // Map.GetSelection counts only layers whose selection is not empty.
        Console.WriteLine("  map selection left: " + MapView.Active.Map.GetSelection().Count + " layers");

        Console.WriteLine("Save the measurement: the Poles layer selected, click ButtonMeasurements");
        MapView.Active.SelectLayers(points);
        FrameworkApplication.Click("plugin_3dm_arcgispro_ButtonMeasurements");
        // Each test takes a fresh cursor. The first MoveNext passes pole 1, so a second true means
        // a new feature has been saved.
        Wait("the saved feature", () => { RowCursor c = points.GetTable().Search(null, false); c.MoveNext(); return c.MoveNext(); });
        RowCursor rows = points.GetTable().Search(null, false);
        while (rows.MoveNext())
        {
            Feature feature = (Feature)rows.Current;
            // The stub row indexer gives null for a field with no value, which prints as nothing
            // after the "=".
            Console.WriteLine("  Poles feature " + feature.GetObjectID() + ": " + Describe(feature.GetShape()) + " NAME=" + feature["NAME"] + " STATUS=" + feature["STATUS"] + " HEIGHT=" + feature["HEIGHT"]);
        }

        Console.WriteLine("The viewer asks for a pick position");
        // CurrentTool holds the id last passed to SetCurrentToolAsync, or prints empty if no tool
        // was set.
        viewer.onPickPositionRequested.send("");
        Console.WriteLine("  current tool: " + FrameworkApplication.CurrentTool);
        viewer.onPickPositionCancelled.send("");

        Console.WriteLine("The viewer's app state changes");
        viewer.onAppStateChanged.send("camera=1,2,3");
        string stateFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ExampleVendor", "arcgispro_3dmc_app_state.ini");
        Console.WriteLine("  state file holds '" + File.ReadAllText(stateFile) + "'");

        Console.WriteLine("The viewer was closed; click ButtonPlugin again");
        // Setting connected to false imitates the viewer being closed. The new global is added
        // without a signal, so it can only reach the map through the second click.
        viewer.connected = false;
        viewer.globals.add(Point(6, 6, "new global"));
        FrameworkApplication.Click("plugin_3dm_arcgispro_ButtonPlugin");
        Wait("the new global", () => MapView.Active.Overlays.Any(o => o.Graphic is CIMTextGraphic && ((CIMTextGraphic)o.Graphic).Text == "new global"));
        Console.WriteLine("  viewer connected: " + viewer.connected);
        PrintOverlays("  after the restart");

        Console.WriteLine("Help: click ButtonHelp");
        FrameworkApplication.Click("plugin_3dm_arcgispro_ButtonHelp");

        // Close asks every module created so far whether it can unload.
        Console.WriteLine("Closing ArcGIS Pro: modules can unload: " + FrameworkApplication.Close());
    }
}
