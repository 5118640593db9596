/*
 * Polls the 3D viewer for its global map objects and pushes them into a map object layer, gated
 * like the footprint updater but on a 100 ms interval and without any extent. updatedGlobals marks
 * a change; checkForUpdates starts one background update once there is a newer change, the
 * previous request is 100 ms old and the change has been quiet for 100 ms.
 */
using com.nordenia.tool.message;
using renvalio.mapping3d.sdk.viewer;
using System;
using System.Threading.Tasks;

namespace plugin_3dm_arcgispro {
  class UpdateGlobal {
    MapObjectLayer layer;
    PluginArcGIS viewerHost;

    long updateTime;
    long lastRequestTime;
    bool isUpdating;
    AList<MapObject> mapObjects;

    internal UpdateGlobal(MapObjectLayer layer, PluginArcGIS viewerHost) {
      this.layer = layer;
      this.viewerHost = viewerHost;
      updateTime = 0;
      lastRequestTime = 0;
      isUpdating = false;
      mapObjects = null;
    }

    internal void updatedGlobals() {
      updateTime = DateTime.Now.Ticks;
    }

    internal void checkForUpdates() {
      if (isUpdating != false) return;

      // check for a new request after the last update time
      if (lastRequestTime > updateTime) return;

      // check for more requests on a 100 ms interval
      long now = DateTime.Now.Ticks;
      // 100*10*1000 = 1,000,000 ticks of 100 ns, which is 100 ms.
      if (lastRequestTime > 0 && now < lastRequestTime + (100 * 10 * 1000)) return;

      // check for globals updates on a 100 ms interval
      if (updateTime > 0 && now < updateTime + (100 * 10 * 1000)) return;

      isUpdating = true;
      lastRequestTime = now;

      Task.Run(() => update());
    }

    void update() {
      try {
        Message.WriteLine("Requesting globals");
        mapObjects = viewerHost.getViewer().getGlobals();
        if(mapObjects != null) Message.WriteLine("Got " + mapObjects.size() + " mapobjects");

        // A null result is still passed to the layer; only the count log is skipped for it.
        isUpdating = false;
        layer.update(mapObjects);

        viewerHost.RequestMapUpdate("updated globals");

      } catch(Exception exc) {
        Message.WriteLine("Error while updating globals: " + exc);
        isUpdating = false;
      }
    }
  }
}
