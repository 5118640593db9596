/*
 * Static helpers that turn a map object's coordinate data into ArcGIS Pro geometries.
 * GetMapObjectGeometry builds points, polylines and polygons in the viewer CRS and projects them
 * into the host CRS. A point with a symbol path is instead laid out in screen pixels through the
 * map view. Centroids are plain averages of the path vertices and place labels and symbol paths.
 * The lowercase helpers import the shapes from WKT and leave them in the viewer CRS.
 */
using System;
using System.Collections.Generic;
using System.Windows;

/* ArcGisPro */

using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Threading.Tasks;

using ArcGIS.Desktop.Mapping;

using com.nordenia.tool.message;


using renvalio.mapping3d.sdk.viewer;

/* Name collision, disambiguate with type. */
using Coordinate= renvalio.mapping3d.sdk.viewer.Coordinate;

namespace plugin_3dm_arcgispro
{
  class MapObjects
  {
    /* The CRS of the coordinates in the database. */
    internal static String CRS= renvalio.mapping3d.sdk.viewer.Constants.CRS_WGS84;

    /* Viewer CRS for the map objects. */
    internal static int VIEWER_CRS_CODE= 4326; /* WGS 1984 */
    /// <summary>
    /// Both SpatialReference fields start null in this class, and every geometry method passes on
    /// whatever they hold when it runs.
    /// </summary>
    internal static SpatialReference VIEWER_CRS= null;

    /* Host CRS (ArcGIS Pro). */
    internal static int HOST_CRS_CODE= 3395; /* World Mercator */
    internal static SpatialReference HOST_CRS= null;

    /// <summary>
    /// Imports the point's WKT with the non-trusted flag and leaves the result unprojected in the
    /// viewer CRS. The line and area variants below do the same with polyline and polygon WKT.
    /// </summary>
    internal static Geometry getPointGeometry(MapObject mapObject)
    { if (mapObject.spatialPoint== null) return null;

      String wktGeometry= mapObject.spatialPoint.asWKT();
      return GeometryEngine.Instance.ImportFromWKT(WKTImportFlags.wktImportNonTrusted, wktGeometry, MapObjects.VIEWER_CRS);
    }

    internal static Geometry getLineGeometry(MapObject mapObject)
    { if (mapObject.spatialLine== null) return null;

      String wktGeometry= mapObject.spatialLine.asPolylineWKT();
      return GeometryEngine.Instance.ImportFromWKT(WKTImportFlags.wktImportNonTrusted, wktGeometry, MapObjects.VIEWER_CRS);
    }

    internal static Geometry getAreaGeometry(MapObject mapObject)
    { if (mapObject.spatialArea== null) return null;

      String wktGeometry= mapObject.spatialArea.asPolygonWKT();
      return GeometryEngine.Instance.ImportFromWKT(WKTImportFlags.wktImportNonTrusted, wktGeometry, MapObjects.VIEWER_CRS);
    }


    /// <summary>
    /// Averages every vertex of every part: points (0, 0) and (2, 4) give (1, 2). Vertices without
    /// z add 0 to the z sum but still count. The result is marked 3D only when that sum is
    /// non-zero, so all-zero z values give a 2D centroid. An empty path gives null.
    /// </summary>
    public static Coordinate GetPathCentroid(CoordinatePath path)
    { double cx= 0;
      double cy= 0;
      double cz= 0;
      int count= 0;
      foreach (CoordinatePart part in path.parts.toArray())
      { foreach (Coordinate point in part.points.toArray())
        { cx+= point.x;
          cy+= point.y;
          if (point.is3D) cz+= point.z;
          count++;
        }
      }

      if (count== 0) return null;
      return new Coordinate(path.crs, cx/count, cy/count, cz/count, cz!=0);
    }

    /// <summary>
    /// Checks the point first, then the line, then the area. For an object with both a point and an
    /// area, this returns the point while the overlay draws the area.
    /// </summary>
    public static Coordinate GetMapObjectCentroid(MapObject mapObject)
    { if (mapObject.spatialPoint!= null) return mapObject.spatialPoint;
      else if (mapObject.spatialLine!= null) return MapObjects.GetPathCentroid(mapObject.spatialLine);
      else if (mapObject.spatialArea!= null) return MapObjects.GetPathCentroid(mapObject.spatialArea);
      else return null;
    }


    /// <summary>
    /// Only x and y are used. The point is projected into the map view's own spatial reference
    /// because the result goes to MapToClient.
    /// </summary>
    public static MapPoint GetSymbolPathOrigin(MapObject mapObject, MapView mapView)
    { Coordinate centroid= MapObjects.GetMapObjectCentroid(mapObject);
      MapPoint mapPoint= MapPointBuilder.CreateMapPoint(centroid.x, centroid.y, MapObjects.VIEWER_CRS);
      return GeometryEngine.Instance.Project(mapPoint, mapView.Map.SpatialReference) as MapPoint;
    }

    public static Geometry GetSymbolPathGeometry(MapObject mapObject, MapView mapView)
    { Point p0= mapView.MapToClient(GetSymbolPathOrigin(mapObject, mapView));

      PolygonBuilder pb = new PolygonBuilder(mapView.Map.SpatialReference);
      for (int partIterator= 0; partIterator< mapObject.symbolPath.parts.size(); partIterator++)
      { List<Coordinate2D> points = new List<Coordinate2D>();
        CoordinatePart part= mapObject.symbolPath.parts.get(partIterator);

        for (int pointIterator= 0; pointIterator< part.points.size(); pointIterator++)
        { Coordinate point= part.points.get(pointIterator);
          // Symbol coordinates are pixel offsets from the origin's client position: with the
          // origin at (100, 50), the point (-5, 5) maps back from client pixel (95, 55). Only the
          // 2D coordinate is kept.
          MapPoint mapPoint= mapView.ClientToMap(new System.Windows.Point(p0.X+ point.x, p0.Y+ point.y));

          points.Add(mapPoint.Coordinate2D);
        }

        pb.AddPart(points);
      }
      return pb.ToGeometry();
    }


    /// <summary>
    /// The priority matches the overlay constructor: area, then line, then point. A point with a
    /// symbol path is drawn as a screen-sized polygon.
    /// </summary>
    public static Geometry GetMapObjectGeometry(MapObject mapObject, MapView mapView)
    { if (mapObject.spatialPoint!= null && mapObject.spatialLine== null && mapObject.spatialArea== null)
      { if (mapObject.symbolPath!= null)
        { return GetSymbolPathGeometry(mapObject, mapView);
        }
        else if (mapObject.spatialPoint.is3D)
        { MapPoint mapPoint= MapPointBuilder.CreateMapPoint(mapObject.spatialPoint.x, mapObject.spatialPoint.y, mapObject.spatialPoint.z, MapObjects.VIEWER_CRS);
          // A 3D point keeps its z through projection; a 2D point gets none.
          return GeometryEngine.Instance.Project(mapPoint, MapObjects.HOST_CRS);
        }
        else
        { MapPoint mapPoint= MapPointBuilder.CreateMapPoint(mapObject.spatialPoint.x, mapObject.spatialPoint.y, MapObjects.VIEWER_CRS);
          return GeometryEngine.Instance.Project(mapPoint, MapObjects.HOST_CRS);
        }
      }
      else if (mapObject.spatialLine!= null && mapObject.spatialArea== null)
      { PolylineBuilder builder = new PolylineBuilder(MapObjects.VIEWER_CRS);

        // Each coordinate part becomes one path, with x, y and z copied even for coordinates not
        // marked 3D.
        for (int partIterator= 0; partIterator< mapObject.spatialLine.parts.size(); partIterator++)
        { List<Coordinate3D> points = new List<Coordinate3D>();
          CoordinatePart part= mapObject.spatialLine.parts.get(partIterator);

          for (int pointIterator= 0; pointIterator< part.points.size(); pointIterator++)
          { Coordinate point= part.points.get(pointIterator);
            points.Add(new Coordinate3D(point.x, point.y, point.z));
          }

          builder.AddPart(points);
        }

        // The line branch requires no area, so an object with both a line and an area falls
        // through to the polygon branch.
        Polyline polyline = builder.ToGeometry();
        return GeometryEngine.Instance.Project(polyline, MapObjects.HOST_CRS);
      }
      else if (mapObject.spatialArea!= null)
      { PolygonBuilder builder = new PolygonBuilder(MapObjects.VIEWER_CRS);

        for (int part= 0; part< mapObject.spatialArea.parts.size(); part++)
        { List<Coordinate3D> points = new List<Coordinate3D>();

          CoordinatePart coordinatePart= mapObject.spatialArea.parts.get(part);
          for (int pointIterator= 0; pointIterator< coordinatePart.points.size(); pointIterator++)
          { Coordinate point= coordinatePart.points.get(pointIterator);
            points.Add(new Coordinate3D(point.x, point.y, point.z));
          }

          builder.AddPart(points);
        }

        Polygon polygon = builder.ToGeometry();
        return GeometryEngine.Instance.Project(polygon, MapObjects.HOST_CRS);
      }
      else return null;
    }
  }
}
