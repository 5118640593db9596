/*
 * Holds the current map objects of one named layer and turns them into map overlays on demand.
 * setVisible and update only store state and set a refresh flag. The drawing happens later in
 * updateMapView, which returns at once unless that flag is set. The constructor and unload also
 * call RequestMapUpdate on the host. A rebuild reuses the previous geometry overlay handles by
 * list position, so existing handles are updated rather than new overlays added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

/* Wpf */

/* ArcGisPro */
using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;

/* Orbit */
using renvalio.mapping3d.sdk.viewer;
using com.nordenia.tool.message;

namespace plugin_3dm_arcgispro
{
  /**
   * Maintain all the MapObject geometries for one layer in the host.
   */
  class MapObjectLayer
  {
    private String name;
    private PluginArcGIS viewerHost;

    private AList<MapObject> mapObjects;

    /// <summary>
    /// Dirty flag: set by setVisible and update, and cleared at the start of updateMapView, so one
    /// change leads to one rebuild.
    /// </summary>
    private bool mapRefresh;
    private List<MapObjectOverlay> mapOverlays;

    private bool visible;
    private bool closed;


    internal MapObjectLayer(String name, PluginArcGIS viewerHost)
    { this.name= name;
      this.viewerHost= viewerHost;

      this.mapObjects= new AList<MapObject>(MapObject.TYPE);

      this.mapRefresh= false;
      this.mapOverlays= new List<MapObjectOverlay>();

      visible= true;
      this.closed= false;
      this.viewerHost.RequestMapUpdate("added mapobject layer '"+ this.name+ "'");
    }
  
    internal void setVisible(bool visible)
    { this.visible= visible;
      this.mapRefresh= true;
    }

    internal void update(AList<MapObject> mapObjects)
    { Message.WriteLine("updating mapobject layer '"+ name+ "'");

      // A null list is ignored, leaving the previous objects and the refresh flag as they were.
      if (mapObjects==null) return;
      this.mapObjects= mapObjects;

      this.mapRefresh= true;
    }

    /// <summary>
    /// Swapping in an empty list makes the next rebuild draw nothing and dispose every old geometry
    /// handle.
    /// </summary>
    internal void unload()
    { this.update(new AList<MapObject>(MapObject.TYPE));

    this.viewerHost.RequestMapUpdate("unloaded mapobject layer '"+ name+ "'");
    }

    internal void updateMapView(MapView mapView)
    { if (!this.mapRefresh) return;
      this.mapRefresh= false;

      Message.WriteLine("updating mapobject layer '"+ name+ "'");

      if (closed)
      { /* Close all the overlays. */
        foreach (MapObjectOverlay mapOverlay in this.mapOverlays) mapOverlay.Close(false);
        this.mapOverlays.Clear();

        this.mapObjects= new AList<MapObject>(MapObject.TYPE);
        this.mapRefresh= false;
      }
      else if (!this.visible)
      { /* Close all the overlays. */
        foreach (MapObjectOverlay mapOverlay in this.mapOverlays) mapOverlay.Close(false);
        this.mapOverlays.Clear();
      }
      else
      { /* Close all the overlays and recycle their geometries. */
        List<IDisposable> recycledOverlayGeometries= new List<IDisposable>();
        foreach (MapObjectOverlay mapOverlay in this.mapOverlays)
        { IDisposable recyledOverlayGeometry= mapOverlay.Close(true);
          if (recyledOverlayGeometry!= null) recycledOverlayGeometries.Add(recyledOverlayGeometry);
        }
        this.mapOverlays.Clear();

        /* Add the basic overlays for the map objects. */
        for (int mapObjectIterator= 0; mapObjectIterator< this.mapObjects.size(); mapObjectIterator++)
        { MapObject mapObject= this.mapObjects.get(mapObjectIterator);

          // Handles are paired with objects by index. With 5 old handles and 3 objects, objects 0
          // to 2 reuse handles 0 to 2, and the loop below disposes handles 3 and 4. With 2 old
          // handles and 3 objects, object 2 gets a new overlay.
          IDisposable recycledOverlayGeometry= (mapObjectIterator< recycledOverlayGeometries.Count) ? recycledOverlayGeometries[mapObjectIterator] : null;

          MapObjectOverlay mapOverlay= new MapObjectOverlay(mapObject, mapView, true, recycledOverlayGeometry);
          this.mapOverlays.Add(mapOverlay);
        }

        /* Dispose recycled overlays that were not used. */
        for (int recycledGeometryIterator= this.mapObjects.size(); recycledGeometryIterator< recycledOverlayGeometries.Count; recycledGeometryIterator++)
          recycledOverlayGeometries[recycledGeometryIterator].Dispose();
      }
    }
  }
}
