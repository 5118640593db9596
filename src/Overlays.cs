/*
 * Turns the features selected in a map view into overlay objects for the 3D viewer. doAddOverlays
 * walks the selection of each selected feature layer and passes every feature to createMapObjects.
 * That method maps a point to one object, a multipoint to one object per point, and a polyline or
 * polygon to a single object whose parts come from segmentListToPart. The collected list goes to
 * addOverlayObjects, or clearOverlayObjects is called when it is empty, and then the map selection
 * is cleared.
 */
using System;

using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Mapping;

using renvalio.mapping3d.sdk.viewer;
using com.nordenia.tool.message;

namespace plugin_3dm_arcgispro
{
    class Overlays
    {
        /// <summary>
        /// Opaque blue shared by every overlay kind; FILL_COLOR is the same blue with alpha 128 of
        /// 255 and is used only for polygon interiors.
        /// </summary>
        static Color COLOR = Color.fromRGBA(0, 0, 255, 255);
        static Color FILL_COLOR = Color.fromRGBA(0, 0, 255, 128);
        static double LINE_WIDTH = 1.0;

        /// <summary>
        /// Flattens one part's segments into a point list. The first segment contributes its start
        /// and end, and every later one only its end, since within a connected part each segment
        /// starts where the previous one ended. Example: segments A-B, B-C, C-D give A, B, C, D, so
        /// n segments yield n+1 points, and an empty part yields no points.
        /// </summary>
        private static CoordinatePart segmentListToPart(string crs, ReadOnlySegmentCollection path, bool hasZ)
        {
            CoordinatePart coordinatePart = new CoordinatePart();
            coordinatePart.crs = crs;
            for (int pt = 0; pt < path.Count; pt++)
            {
                Segment seg = path[pt];
                MapPoint p1 = seg.StartPoint;
                Coordinate c1;
                if (hasZ) c1 = Coordinate.fromXYZ(crs, p1.X, p1.Y, p1.Z);
                else c1 = Coordinate.fromXY(crs, p1.X, p1.Y);
                MapPoint p2 = seg.EndPoint;
                Coordinate c2;
                if (hasZ) c2 = Coordinate.fromXYZ(crs, p2.X, p2.Y, p2.Z);
                else c2 = Coordinate.fromXY(crs, p2.X, p2.Y);

                if (pt == 0) coordinatePart.points.add(c1);
                coordinatePart.points.add(c2);
            }
            return coordinatePart;
        }

        /// <summary>
        /// Appends zero or more objects to mapObjects for one feature; a missing shape or layer
        /// spatial reference is logged and adds nothing.
        /// </summary>
        private static void createMapObjects(FeatureLayer featureLayer, Feature feature, string layerName, AList<MapObject> mapObjects)
        {
            Geometry geometry = feature.GetShape();
            if (geometry == null)
            {
                Message.WriteLine("Feature has no geometry");
                return;
            }

            SpatialReference spatialReference = featureLayer.GetSpatialReference();
            if (spatialReference == null)
            {
                Message.WriteLine("Layer has no spatial reference");
                return;
            }

            // The CRS travels as the layer's well-known ID in text form, e.g. 4326 becomes "4326",
            // and this string is stamped on every coordinate built below.
            string crs = "" + spatialReference.Wkid;
            bool hasZ = geometry.HasZ;

            // Layer name plus feature object ID, e.g. layer Roads and ID 12 give "Roads#12".
            string objectId = "" + featureLayer.Name + "#" + feature.GetObjectID();

            if (geometry is MapPoint)
            {
                MapPoint point = (MapPoint)geometry;
                Message.WriteLine("Found point (CRS " + crs + ")");

                MapObject mapObject = new MapObject();
                if (hasZ) mapObject.spatialPoint = Coordinate.fromXYZ(crs, point.X, point.Y, point.Z);
                else mapObject.spatialPoint = Coordinate.fromXY(crs, point.X, point.Y);
                mapObject.color = COLOR;
                mapObject.objectId = objectId;
                mapObjects.add(mapObject);
            }
            else if (geometry is Multipoint)
            {
                Multipoint multipoint = (Multipoint)geometry;
                Message.WriteLine("Found multipoint (CRS " + crs + ")");

                int n = multipoint.PointCount;
                for (int pt = 0; pt < n; pt++)
                {
                    MapPoint p1 = multipoint.Points[pt];

                    MapObject mapObject = new MapObject();
                    if (hasZ) mapObject.spatialPoint = Coordinate.fromXYZ(crs, p1.X, p1.Y, p1.Z);
                    else mapObject.spatialPoint = Coordinate.fromXY(crs, p1.X, p1.Y);
                    mapObject.color = COLOR;
                    // Each point gets its own object, so its index keeps the ID unique: the third
                    // point of Roads#12 becomes "Roads#12#2".
                    mapObject.objectId = "" + objectId + "#" + pt;
                    mapObjects.add(mapObject);
                }
            }
            else if (geometry is Polyline)
            {
                Polyline polyline = (Polyline)geometry;
                Message.WriteLine("Found polyline (CRS " + crs + ")");

                // All parts of a multipart polyline go into one path, so the viewer receives it as
                // a single object under one ID.
                CoordinatePath spatialLine = new CoordinatePath();
                spatialLine.crs = crs;
                foreach (ReadOnlySegmentCollection path in polyline.Parts)
                {
                    CoordinatePart coordinatePart = segmentListToPart(crs, path, hasZ);
                    if (coordinatePart != null) spatialLine.parts.add(coordinatePart);
                }
                MapObject mapObject = new MapObject();
                mapObject.spatialLine = spatialLine;
                mapObject.color = COLOR;
                mapObject.lineWidth = LINE_WIDTH;
                mapObject.objectId = objectId;
                mapObjects.add(mapObject);
            }
            else if (geometry is Polygon)
            {
                Polygon polygon = (Polygon)geometry;
                Message.WriteLine("Found polygon (CRS " + crs + ")");

                CoordinatePath spatialArea = new CoordinatePath();
                spatialArea.crs = crs;
                foreach (ReadOnlySegmentCollection path in polygon.Parts)
                {
                    CoordinatePart coordinatePart = segmentListToPart(crs, path, hasZ);
                    if (coordinatePart != null) spatialArea.parts.add(coordinatePart);
                }
                MapObject mapObject = new MapObject();
                mapObject.spatialArea = spatialArea;
                mapObject.color = COLOR;
                mapObject.fillColor = FILL_COLOR;
                mapObject.lineWidth = LINE_WIDTH;
                mapObject.objectId = objectId;
                mapObjects.add(mapObject);
            }
            else
            {
                Message.WriteLine("Feature not added as overlay, the geometry class is: " + geometry.GetType().Name);
            }
        }

        internal static void doAddOverlays(MapView mapView, Viewer3DM viewer)
        {
            try
            {
                Message.WriteLine("Adding the selected features as overlays");
                AList<MapObject> mapObjects = new AList<MapObject>(MapObject.TYPE);

                // Keys are the map members with selected rows; members that are not feature
                // layers, such as standalone tables, are skipped.
                foreach (MapMember mapMember in mapView.Map.GetSelection().Keys)
                {
                    if (mapMember is FeatureLayer)
                    {
                        FeatureLayer featureLayer = (FeatureLayer)mapMember;
                        using (RowCursor selection = featureLayer.GetSelection().Search(null, true))
                        {
                            while (selection.MoveNext())
                            {
                                using (Feature feature = (Feature)selection.Current)
                                {
                                    Message.WriteLine("Adding selected feature " + feature.GetObjectID() + " of '" + featureLayer.Name + "'");
                                    createMapObjects(featureLayer, feature, featureLayer.Name, mapObjects);
                                }
                            }
                        }
                    }
                }

                Message.WriteLine("Created " + mapObjects.size() + " map objects");
                // An empty result clears the viewer's overlays instead of sending an empty list.
                if (mapObjects.size() > 0) viewer.addOverlayObjects(mapObjects);
                else viewer.clearOverlayObjects();

                // Because the selection is cleared afterwards, running the command again without
                // selecting anything new clears the overlays.
                mapView.Map.ClearSelection();
            }
            catch (Exception e)
            {
                // A failure midway is only logged; objects gathered so far are then not sent, and
                // the selection is kept.
                Message.WriteLine("Error while adding overlays: " + e);
            }
        }
    }
}
