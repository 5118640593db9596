/*
 * Keeps a map object layer filled with footprints for the visible map area, fetched from the 3D
 * viewer. The host reports canvas changes through updatedMapCanvas and polls checkForUpdates,
 * which starts at most one background update at a time. It does so only when the canvas changed
 * after the last request and both that request and that change are at least one second old. The
 * update projects the current extent into the viewer CRS, requests footprints for that box and
 * scale, and hands them to the layer.
 */
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Mapping;
using com.nordenia.tool.message;
using renvalio.mapping3d.sdk.viewer;
using System;
using System.Threading.Tasks;

namespace plugin_3dm_arcgispro {
  class UpdateFootprint {
    MapObjectLayer layer;
    PluginArcGIS viewerHost;

    /// <summary>
    /// Ticks of the last canvas change; 0 means no change has been reported yet.
    /// </summary>
    long mapCanvasUpdateTime;
    long lastRequestTime;
    /// <summary>
    /// True from scheduling until update leaves by any path, including the early returns and the
    /// catch, so polls never start overlapping requests.
    /// </summary>
    bool isUpdating;
    AList<MapObject> mapObjects;

    internal UpdateFootprint(MapObjectLayer layer, PluginArcGIS viewerHost) {
      this.layer = layer;
      this.viewerHost = viewerHost;
      mapCanvasUpdateTime = 0;
      lastRequestTime = 0;
      isUpdating = false;
      mapObjects = null;
    }

    internal void updatedMapCanvas() {
      mapCanvasUpdateTime = DateTime.Now.Ticks;
    }

    internal void checkForUpdates() {
      if (isUpdating != false) return;

      // check for a new request after the last map canvas update
      if (lastRequestTime > mapCanvasUpdateTime) return;

      // check for more requests on a 1s interval
      long now = DateTime.Now.Ticks;
      // Ticks are 100 ns, so 1000*10*1000 = 10,000,000 ticks = 1 s; a check 0.4 s after the last
      // request returns here.
      if (lastRequestTime > 0 && now < lastRequestTime + (1000 * 10 * 1000)) return;

      // check for map canvas updates on a 1s interval
      if (mapCanvasUpdateTime > 0 && now < mapCanvasUpdateTime + (1000 * 10 * 1000)) return;

      // Set before Task.Run so a poll that arrives before the task starts already sees the flag.
      isUpdating = true;
      lastRequestTime = now;

      Task.Run(() => update());
    }

    void update() {
      try {
        Message.WriteLine("Getting map extent");
        MapView mapView = viewerHost.getMapView();
        if(mapView == null) { isUpdating = false; return; }

        Envelope extent = mapView.Extent;
        if(extent == null) { isUpdating = false; return; }

        SpatialReference spatialReference = extent.SpatialReference;
        Message.WriteLine("The map CRS is " + spatialReference.Wkid);
        Message.WriteLine("The map X range is " + extent.XMin + " to " + extent.XMax);
        Message.WriteLine("The map Y range is " + extent.YMin + " to " + extent.YMax);
        if(spatialReference == null) { isUpdating = false; return; }
    
        double scale = mapView.Camera.Scale;

        // All four corners are projected because after reprojection the extreme x and y values
        // need not come from the original min and max corners.
        MapPoint pt1 = GeometryEngine.Instance.Project(MapPointBuilder.CreateMapPoint(extent.XMin, extent.YMin, spatialReference), MapObjects.VIEWER_CRS) as MapPoint;
        MapPoint pt2 = GeometryEngine.Instance.Project(MapPointBuilder.CreateMapPoint(extent.XMax, extent.YMin, spatialReference), MapObjects.VIEWER_CRS) as MapPoint;
        MapPoint pt3 = GeometryEngine.Instance.Project(MapPointBuilder.CreateMapPoint(extent.XMin, extent.YMax, spatialReference), MapObjects.VIEWER_CRS) as MapPoint;
        MapPoint pt4 = GeometryEngine.Instance.Project(MapPointBuilder.CreateMapPoint(extent.XMax, extent.YMax, spatialReference), MapObjects.VIEWER_CRS) as MapPoint;

        Bounds bounds = new Bounds("" + MapObjects.VIEWER_CRS_CODE);
        bounds.addXY(pt1.X, pt1.Y);
        bounds.addXY(pt2.X, pt2.Y);
        bounds.addXY(pt3.X, pt3.Y);
        bounds.addXY(pt4.X, pt4.Y);

        Message.WriteLine("Requesting streaming footprints: bbox " + bounds + " scale " + scale);
        Promise<AList<MapObject>> promise = viewerHost.getViewer().getFootprints2D(bounds, scale);
        Message.WriteLine("Awaiting footprints with promise id " + promise.getId());

        // This runs on the background task, so waiting here does not hold up the caller of
        // checkForUpdates.
        mapObjects = promise.waitFor();
        Message.WriteLine("Got " + mapObjects.size() + " mapobjects");

        // Cleared before the layer update so the next poll can schedule again; the lastRequestTime
        // check still holds it back until the canvas changes.
        isUpdating = false;
        layer.update(mapObjects);

        viewerHost.RequestMapUpdate("updated footprints");

      } catch(Exception exc) {
        Message.WriteLine("Error while updating footprints: " + exc);
        isUpdating = false;
      }
    }
  }
}
