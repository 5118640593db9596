/*
 * Polls the viewer for 2D field-of-view objects only after they have changed, at most once per 0.2
 * s, and pushes them into its map layer.
 */
using System;

using renvalio.mapping3d.sdk.viewer;
using com.nordenia.tool.message;

namespace plugin_3dm_arcgispro
{
    class UpdateFieldOfView
    {
        private MapObjectLayer layer;
        private PluginArcGIS viewerHost;

        private long viewsUpdateTime;
        private long lastRequestTime;

        private bool isUpdating;

        private AList<MapObject> mapObjects;

        internal UpdateFieldOfView(MapObjectLayer layer, PluginArcGIS viewerHost)
        {
            this.layer = layer;
            this.viewerHost = viewerHost;

            viewsUpdateTime = 0;
            lastRequestTime = 0;
            isUpdating = false;

            mapObjects = null;
        }

        internal void updatedViews()
        {
            viewsUpdateTime = DateTime.Now.Ticks;
        }

        internal void checkForUpdates()
        {
            if (isUpdating) return;

            // A request newer than the last change means the data is current. DateTime ticks are
            // 100 ns, so 2000000 is 0.2 s. After updatedViews at T, polls before T+0.2 s wait; the
            // next one fetches and sets lastRequestTime past T, which stops further fetches until
            // the next change.
            if (lastRequestTime > viewsUpdateTime) return;

            long time = DateTime.Now.Ticks;
            if (lastRequestTime > 0 && time < lastRequestTime + 2000000) return;
            if (viewsUpdateTime > 0 && time < viewsUpdateTime + 2000000) return;

            isUpdating = true;
            lastRequestTime = time;

            // The fetch runs on a separate task, and isUpdating blocks overlapping polls until it
            // finishes or fails.
            System.Threading.Tasks.Task.Run(() => update());
        }

        private void update()
        {
            try
            {
                Message.WriteLine("Requesting field-of-views");
                mapObjects = viewerHost.getViewer().getFieldOfViews2D();
                Message.WriteLine("Got " + mapObjects.size() + " mapobjects");
                isUpdating = false;

                layer.update(mapObjects);
                viewerHost.RequestMapUpdate("updated field-of-views");
            }
            catch (Exception e)
            {
                Message.WriteLine("Error while updating field-of-views: " + e);
                isUpdating = false;
            }
        }
    }
}
