/*
 * Builds and shows the map graphics for a single map object. The constructor picks one geometry
 * kind, converts the object's colors and widths into a CIM symbol, and may add a text label at the
 * object's centroid. AddToMapView then places these as overlays on the map view. Close and
 * RemoveFromMapView dispose the overlays. Close can also hand back the open geometry handle, so
 * MapObjectLayer can pass it as the recycled handle to the next overlay at the same list position.
 */
using System;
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

using com.nordenia.tool.message;


using renvalio.mapping3d.sdk.viewer;

namespace plugin_3dm_arcgispro
{
  using Coordinate= renvalio.mapping3d.sdk.viewer.Coordinate;

  /**
   * Maintain the individual map graphics for one mapobject.
   */
  class MapObjectOverlay
  {
    private MapObject mapObject;
    private MapView mapView;

    private Geometry geometry;
    private CIMSymbolReference geometrySymbol;
    private IDisposable geometryOverlay;
    /// <summary>
    /// An open overlay handle from an earlier overlay. AddToMapView either reuses it for this
    /// geometry or disposes it, and clears this field in both cases.
    /// </summary>
    private IDisposable recycledGeometryOverlay;

    private CIMTextGraphic labelGraphic;
    private IDisposable labelOverlay;


    internal MapObjectOverlay(MapObject mapObject, MapView mapView, bool addToMapView, IDisposable recycledGeometryOverlay)
    { this.mapObject = mapObject;
      this.mapView= mapView;
      this.geometry = null;
      this.geometrySymbol = null;
      this.geometryOverlay = null;
      this.recycledGeometryOverlay= recycledGeometryOverlay;
      this.labelGraphic = null;
      this.labelOverlay= null;

      // Precedence is area, then line, then point. A point with a symbol path becomes a
      // screen-sized polygon instead of a marker, and an object with none of these gets no
      // geometry.
      if      (this.mapObject.spatialArea!= null)  CreateArea();
      else if (this.mapObject.spatialLine!= null)  CreateLine();
      else if (this.mapObject.spatialPoint!= null &&
          this.mapObject.symbolPath== null)        CreatePoint();
      else if (this.mapObject.spatialPoint!= null &&
          this.mapObject.symbolPath!= null)        CreateSymbol();

      // Labels are built only for objects with a point; lines and areas without one get no label.
      if (this.mapObject.spatialPoint!= null && this.mapObject.label!= null)
        CreateLabel();

      // With false, the graphics are built but nothing appears until AddToMapView is called.
      if (addToMapView) AddToMapView();
    }

    /**
     * Remove the graphics for this map object overlay from the map view and return the removed geometry, if any,
     * so that it could be used again as a recycled parameter to the new overlay.
     */
    internal IDisposable Close(bool recycleGeometryOverlay)
    { if (this.labelOverlay!= null) { this.labelOverlay.Dispose(); this.labelOverlay= null; }

      // When recycling, the geometry handle is returned still open so the caller can update it in
      // place; otherwise it is disposed. The label overlay is disposed in both cases.
      if (this.geometryOverlay!= null)
      { if (recycleGeometryOverlay) return this.geometryOverlay;
        else { this.geometryOverlay.Dispose(); this.geometryOverlay= null; }        
      }
      return null;
    }

    /// <summary>
    /// Maps a 0 to 255 alpha onto the 0 to 100 range passed to CreateRGBColor: 255 gives 100, and
    /// 128 gives about 50.2.
    /// </summary>
    private static double ConvertAlpha(double alpha)
    { return alpha/255.0 * 100.0;
    }

    private void CreateArea()
    { this.geometry= MapObjects.GetMapObjectGeometry(this.mapObject, this.mapView);
      if (this.geometry== null) return;

      Color sc= this.mapObject.color;
      CIMColor strokeColor = ColorFactory.Instance.CreateRGBColor(sc.red, sc.green, sc.blue, ConvertAlpha(sc.alpha));

      Color fc= this.mapObject.fillColor;
      CIMColor fillColor = ColorFactory.Instance.CreateRGBColor(fc.red, fc.green, fc.blue, ConvertAlpha(fc.alpha));
                                                        
      CIMStroke stroke= SymbolFactory.Instance.ConstructStroke(strokeColor, this.mapObject.lineWidth, SimpleLineStyle.Solid);
      CIMPolygonSymbol polygonSymbol= SymbolFactory.Instance.ConstructPolygonSymbol(fillColor, SimpleFillStyle.Solid, stroke);
      this.geometrySymbol = polygonSymbol.MakeSymbolReference();
    }

    private void CreateLine()
    { this.geometry= MapObjects.GetMapObjectGeometry(this.mapObject, this.mapView);
      if (this.geometry== null) return;

      Color sc= this.mapObject.color;
      CIMColor strokeColor = ColorFactory.Instance.CreateRGBColor(sc.red, sc.green, sc.blue, ConvertAlpha(sc.alpha));

      CIMStroke stroke= SymbolFactory.Instance.ConstructStroke(strokeColor, this.mapObject.lineWidth, SimpleLineStyle.Solid);
      CIMLineSymbol lineSymbol= SymbolFactory.Instance.ConstructLineSymbol(stroke);
      this.geometrySymbol= lineSymbol.MakeSymbolReference();
    }

    private void CreatePoint()
    { this.geometry= MapObjects.GetMapObjectGeometry(this.mapObject, this.mapView);
      if (this.geometry== null) return;

      // Sizes are scaled by 12/18 for point markers only: a symbolSize of 18 becomes 12, and a
      // lineWidth of 3 becomes 2.
      double symbolSize= this.mapObject.symbolSize/18.0 * 12.0;
      double symbolLineWidth= this.mapObject.lineWidth/18.0 * 12.0;

      Color sc= this.mapObject.color;
      CIMColor strokeColor = ColorFactory.Instance.CreateRGBColor(sc.red, sc.green, sc.blue, ConvertAlpha(sc.alpha));

      Color fc= this.mapObject.fillColor;
      CIMColor fillColor = ColorFactory.Instance.CreateRGBColor(fc.red, fc.green, fc.blue, ConvertAlpha(fc.alpha));

      /* ConstructMarkerSymbol does not work. */
      CIMPointSymbol cimPointSymbol= SymbolFactory.Instance.ConstructPointSymbol(fillColor, symbolSize, SimpleMarkerStyle.Circle);
      // Replaces the layers of the default circle marker, with layer 0 as the stroke and layer 1
      // as the solid fill, so the outline gets its own color and width. This needs a vector marker
      // whose first graphic is a polygon symbol with at least two layers.
      CIMVectorMarker vectorMarker= cimPointSymbol.SymbolLayers[0] as CIMVectorMarker;
      CIMPolygonSymbol cimPolygonSymbol= vectorMarker.MarkerGraphics[0].Symbol as CIMPolygonSymbol;
      cimPolygonSymbol.SymbolLayers[0]= SymbolFactory.Instance.ConstructStroke(strokeColor, symbolLineWidth, SimpleLineStyle.Solid);
      cimPolygonSymbol.SymbolLayers[1]= SymbolFactory.Instance.ConstructSolidFill(fillColor);

      this.geometrySymbol= cimPointSymbol.MakeSymbolReference();
    }


    /// <summary>
    /// Builds the same kind of polygon symbol as CreateArea, but for a shape laid out in screen
    /// pixels around the point. The geometry is fixed in map units when built, so its on-screen
    /// size matches only the scale at construction.
    /// </summary>
    private void CreateSymbol()
    { this.geometry= MapObjects.GetSymbolPathGeometry(this.mapObject, this.mapView);
      if (this.geometry== null) return;

      Color sc= this.mapObject.color;
      CIMColor strokeColor = ColorFactory.Instance.CreateRGBColor(sc.red, sc.green, sc.blue, ConvertAlpha(sc.alpha));

      Color fc= this.mapObject.fillColor;
      CIMColor fillColor = ColorFactory.Instance.CreateRGBColor(fc.red, fc.green, fc.blue, ConvertAlpha(fc.alpha));
                                                        
      CIMStroke stroke= SymbolFactory.Instance.ConstructStroke(strokeColor, this.mapObject.lineWidth, SimpleLineStyle.Solid);
      CIMPolygonSymbol polygonSymbol= SymbolFactory.Instance.ConstructPolygonSymbol(fillColor, SimpleFillStyle.Solid, stroke);
      this.geometrySymbol = polygonSymbol.MakeSymbolReference();
    }


    private void CreateLabel()
    { Coordinate labelPosition= this.mapObject.labelPosition;
      // Missing label settings fall back to no pixel offset, opaque white and, for any size below
      // 1, a 12 point font.
      if (labelPosition== null) labelPosition= Coordinate.fromXY("pixel", 0, 0);

      Color sc= this.mapObject.labelColor;
      if (sc== null) sc= new Color(255, 255, 255, 255);
      CIMColor color = ColorFactory.Instance.CreateRGBColor(sc.red, sc.green, sc.blue, ConvertAlpha(sc.alpha));

      double fontSize= this.mapObject.labelFontSize;
      if (fontSize<1) fontSize= 12;

      CIMTextSymbol symbol = SymbolFactory.Instance.ConstructTextSymbol(color, fontSize);

      double labelFontScale= 0.75;
      // Offsets are scaled by 0.75 and y is negated, so a label position of (20, 10) gives OffsetX
      // 15 and OffsetY -7.5.
      symbol.OffsetX= labelFontScale* labelPosition.x;
      symbol.OffsetY= -labelFontScale* labelPosition.y;

      symbol.HorizontalAlignment= ArcGIS.Core.CIM.HorizontalAlignment.Center;
      symbol.VerticalAlignment= ArcGIS.Core.CIM.VerticalAlignment.Center;

      Coordinate centroid= MapObjects.GetMapObjectCentroid(this.mapObject);
      if (centroid== null) return;

      MapPoint mapPoint= MapPointBuilder.CreateMapPoint(centroid.x, centroid.y, centroid.z, MapObjects.VIEWER_CRS);
      mapPoint= GeometryEngine.Instance.Project(mapPoint, MapObjects.HOST_CRS) as MapPoint;

      this.labelGraphic= new CIMTextGraphic();
      this.labelGraphic.Shape= mapPoint;
      this.labelGraphic.Symbol= symbol.MakeSymbolReference();
      this.labelGraphic.Text= this.mapObject.label;
    }

    /// <summary>
    /// Calling this again adds nothing new, because each overlay is added only while its handle is
    /// null. A recycled handle gets the new geometry and symbol through UpdateOverlay. If this
    /// object has no geometry, the recycled handle is disposed instead.
    /// </summary>
    internal void AddToMapView()
    { if (this.geometry!= null)
      { if (this.geometryOverlay== null)
        { if (this.recycledGeometryOverlay== null)
          { this.geometryOverlay = this.mapView.AddOverlay(this.geometry, this.geometrySymbol);
          }
          else
          { geometryOverlay= recycledGeometryOverlay;
            this.recycledGeometryOverlay= null;
            mapView.UpdateOverlay(this.geometryOverlay, this.geometry, geometrySymbol);
          }
        }
      }
      else if (this.recycledGeometryOverlay!= null) { this.recycledGeometryOverlay.Dispose(); this.recycledGeometryOverlay= null; }

      if (this.labelGraphic!= null)
      { if (this.labelOverlay== null) this.labelOverlay= this.mapView.AddOverlay(this.labelGraphic);
      }
    }

    internal void RemoveFromMapView()
    { if (this.geometryOverlay!= null) { this.geometryOverlay.Dispose(); this.geometryOverlay = null; }
      if (this.labelOverlay!= null) { this.labelOverlay.Dispose(); this.labelOverlay = null; }
    }
  }
}
