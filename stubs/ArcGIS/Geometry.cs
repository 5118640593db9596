// Stand-in for ArcGIS Pro's geometry API (ArcGIS.Core.Geometry), part of the host program that is
// not rebuilt: the members the add-in calls. Projection is done by ProjNET, WKT by NetTopologySuite.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using NetTopologySuite.IO;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;
using Nts = NetTopologySuite.Geometries;

namespace ArcGIS.Core.Geometry
{
    public class SpatialReference
    {
        public int Wkid { get; }

        internal SpatialReference(int wkid) { Wkid = wkid; }
    }

    public static class SpatialReferenceBuilder
    {
        /// <summary>
        /// Any WKID is accepted here without a check. ArcGIS Pro throws for a WKID it does not
        /// know.
        /// </summary>
        public static SpatialReference CreateSpatialReference(int wkid) { return new SpatialReference(wkid); }
    }

    public struct Coordinate2D
    {
        public double X, Y;

        public Coordinate2D(double x, double y) { X = x; Y = y; }
    }

    public struct Coordinate3D
    {
        public double X, Y, Z;

        public Coordinate3D(double x, double y, double z) { X = x; Y = y; Z = z; }
    }

    public enum WKTImportFlags { wktImportDefaults, wktImportNonTrusted }

    public abstract class Geometry
    {
        public SpatialReference SpatialReference { get; }
        public bool HasZ { get; }

        internal Geometry(SpatialReference spatialReference, bool hasZ)
        {
            SpatialReference = spatialReference;
            HasZ = hasZ;
        }

        internal abstract IEnumerable<Coordinate3D> Coordinates { get; }

        /// <summary>
        /// The same geometry with every coordinate passed through the transform.
        /// </summary>
        internal abstract Geometry Transform(Func<Coordinate3D, Coordinate3D> transform, SpatialReference spatialReference);

        public Envelope Extent
        {
            get { return new Envelope(Coordinates.Min(c => c.X), Coordinates.Min(c => c.Y), Coordinates.Max(c => c.X), Coordinates.Max(c => c.Y), SpatialReference); }
        }
    }

    public class MapPoint : Geometry
    {
        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        internal MapPoint(Coordinate3D c, bool hasZ, SpatialReference spatialReference) : base(spatialReference, hasZ)
        {
            X = c.X;
            Y = c.Y;
            Z = c.Z;
        }

        public Coordinate2D Coordinate2D { get { return new Coordinate2D(X, Y); } }

        internal override IEnumerable<Coordinate3D> Coordinates { get { yield return new Coordinate3D(X, Y, Z); } }

        internal override Geometry Transform(Func<Coordinate3D, Coordinate3D> transform, SpatialReference spatialReference)
        {
            return new MapPoint(transform(new Coordinate3D(X, Y, Z)), HasZ, spatialReference);
        }
    }

    public class Multipoint : Geometry
    {
        public ReadOnlyCollection<MapPoint> Points { get; }

        internal Multipoint(IEnumerable<Coordinate3D> points, bool hasZ, SpatialReference spatialReference) : base(spatialReference, hasZ)
        {
            Points = points.Select(c => new MapPoint(c, hasZ, spatialReference)).ToList().AsReadOnly();
        }

        public int PointCount { get { return Points.Count; } }

        internal override IEnumerable<Coordinate3D> Coordinates { get { return Points.SelectMany(p => p.Coordinates); } }

        internal override Geometry Transform(Func<Coordinate3D, Coordinate3D> transform, SpatialReference spatialReference)
        {
            return new Multipoint(Coordinates.Select(transform), HasZ, spatialReference);
        }
    }

    public class Envelope : Geometry
    {
        public double XMin { get; }
        public double YMin { get; }
        public double XMax { get; }
        public double YMax { get; }

        public Envelope(double xMin, double yMin, double xMax, double yMax, SpatialReference spatialReference) : base(spatialReference, false)
        {
            XMin = xMin;
            YMin = yMin;
            XMax = xMax;
            YMax = yMax;
        }

        public double Width { get { return XMax - XMin; } }
        public double Height { get { return YMax - YMin; } }

        internal override IEnumerable<Coordinate3D> Coordinates
        {
            get { return new[] { new Coordinate3D(XMin, YMin, 0), new Coordinate3D(XMax, YMin, 0), new Coordinate3D(XMin, YMax, 0), new Coordinate3D(XMax, YMax, 0) }; }
        }

        /// <summary>
        /// The result is the extent of the four projected corners.
        /// </summary>
        internal override Geometry Transform(Func<Coordinate3D, Coordinate3D> transform, SpatialReference spatialReference)
        {
            return new Multipoint(Coordinates.Select(transform), false, spatialReference).Extent;
        }
    }

    public class Segment
    {
        public MapPoint StartPoint { get; }
        public MapPoint EndPoint { get; }

        internal Segment(MapPoint startPoint, MapPoint endPoint)
        {
            StartPoint = startPoint;
            EndPoint = endPoint;
        }
    }

    public class ReadOnlySegmentCollection : ReadOnlyCollection<Segment>
    {
        internal ReadOnlySegmentCollection(IList<Segment> segments) : base(segments) { }
    }

    /// <summary>
    /// Parts of points. Parts gives them as segments between consecutive points; a polygon ring
    /// also gets the closing segment back to its first point when it does not end there.
    /// </summary>
    public abstract class Multipart : Geometry
    {
        internal readonly List<List<Coordinate3D>> points;

        internal Multipart(IEnumerable<IEnumerable<Coordinate3D>> parts, bool hasZ, SpatialReference spatialReference) : base(spatialReference, hasZ)
        {
            points = parts.Select(part => part.ToList()).ToList();
        }

        internal abstract bool IsRing { get; }

        public ReadOnlyCollection<ReadOnlySegmentCollection> Parts
        {
            get
            {
                return points.Select(part =>
                {
                    List<MapPoint> vertices = part.Select(c => new MapPoint(c, HasZ, SpatialReference)).ToList();
                    if (IsRing && part.Count > 1 && !part[0].Equals(part[part.Count - 1])) vertices.Add(vertices[0]);
                    return new ReadOnlySegmentCollection(vertices.Skip(1).Select((end, i) => new Segment(vertices[i], end)).ToList());
                }).ToList().AsReadOnly();
            }
        }

        internal override IEnumerable<Coordinate3D> Coordinates { get { return points.SelectMany(part => part); } }
    }

    public class Polyline : Multipart
    {
        internal Polyline(IEnumerable<IEnumerable<Coordinate3D>> parts, bool hasZ, SpatialReference spatialReference) : base(parts, hasZ, spatialReference) { }

        internal override bool IsRing { get { return false; } }

        internal override Geometry Transform(Func<Coordinate3D, Coordinate3D> transform, SpatialReference spatialReference)
        {
            return new Polyline(points.Select(part => part.Select(transform)), HasZ, spatialReference);
        }
    }

    public class Polygon : Multipart
    {
        internal Polygon(IEnumerable<IEnumerable<Coordinate3D>> parts, bool hasZ, SpatialReference spatialReference) : base(parts, hasZ, spatialReference) { }

        internal override bool IsRing { get { return true; } }

        internal override Geometry Transform(Func<Coordinate3D, Coordinate3D> transform, SpatialReference spatialReference)
        {
            return new Polygon(points.Select(part => part.Select(transform)), HasZ, spatialReference);
        }
    }

    public static class MapPointBuilder
    {
        public static MapPoint CreateMapPoint(double x, double y, SpatialReference spatialReference)
        {
            return new MapPoint(new Coordinate3D(x, y, 0), false, spatialReference);
        }

        public static MapPoint CreateMapPoint(double x, double y, double z, SpatialReference spatialReference)
        {
            return new MapPoint(new Coordinate3D(x, y, z), true, spatialReference);
        }
    }

    public abstract class MultipartBuilder
    {
        internal readonly SpatialReference spatialReference;
        internal readonly List<IEnumerable<Coordinate3D>> parts = new List<IEnumerable<Coordinate3D>>();
        internal bool hasZ = false;

        internal MultipartBuilder(SpatialReference spatialReference) { this.spatialReference = spatialReference; }

        public void AddPart(IEnumerable<Coordinate3D> points)
        {
            parts.Add(points.ToList());
            hasZ = true;
        }

        public void AddPart(IEnumerable<Coordinate2D> points) { parts.Add(points.Select(c => new Coordinate3D(c.X, c.Y, 0)).ToList()); }
    }

    public class PolylineBuilder : MultipartBuilder
    {
        public PolylineBuilder(SpatialReference spatialReference) : base(spatialReference) { }

        public Polyline ToGeometry() { return new Polyline(parts, hasZ, spatialReference); }
    }

    public class PolygonBuilder : MultipartBuilder
    {
        public PolygonBuilder(SpatialReference spatialReference) : base(spatialReference) { }

        public Polygon ToGeometry() { return new Polygon(parts, hasZ, spatialReference); }
    }

    public class GeometryEngine
    {
        public static readonly GeometryEngine Instance = new GeometryEngine();

        /// <summary>
        /// Only WKIDs 4326 and 3395 can be projected here; any other WKID throws
        /// NotSupportedException. ArcGIS Pro's GeometryEngine projects between the spatial
        /// references it supports.
        /// </summary>
        private static CoordinateSystem CoordinateSystem(int wkid)
        {
            if (wkid == 4326) return GeographicCoordinateSystem.WGS84;
            if (wkid == 3395) return (CoordinateSystem)new CoordinateSystemFactory().CreateFromWkt(
                "PROJCS[\"WGS 84 / World Mercator\",GEOGCS[\"WGS 84\",DATUM[\"WGS_1984\",SPHEROID[\"WGS 84\",6378137,298.257223563]],PRIMEM[\"Greenwich\",0],"
                + "UNIT[\"degree\",0.0174532925199433]],PROJECTION[\"Mercator_1SP\"],PARAMETER[\"central_meridian\",0],PARAMETER[\"scale_factor\",1],"
                + "PARAMETER[\"false_easting\",0],PARAMETER[\"false_northing\",0],UNIT[\"metre\",1]]");
            throw new NotSupportedException("No projection for WKID " + wkid);
        }

        /// <summary>
        /// Between WKIDs 4326 and 3395; a geometry already in the target WKID is returned as it is.
        /// </summary>
        public Geometry Project(Geometry geometry, SpatialReference outputSpatialReference)
        {
            if (geometry.SpatialReference.Wkid == outputSpatialReference.Wkid) return geometry;
            MathTransform transform = new CoordinateTransformationFactory().CreateFromCoordinateSystems(
                CoordinateSystem(geometry.SpatialReference.Wkid), CoordinateSystem(outputSpatialReference.Wkid)).MathTransform;
            return geometry.Transform(c =>
            {
                double x = c.X, y = c.Y;
                transform.Transform(ref x, ref y);
                return new Coordinate3D(x, y, c.Z);
            }, outputSpatialReference);
        }

        /// <summary>
        /// Points, multipoints, lines and polygons; a polygon's rings become its parts.
        /// </summary>
        public Geometry ImportFromWKT(WKTImportFlags importFlags, string wktString, SpatialReference spatialReference)
        {
            // The import flags are ignored here. Z comes from the WKT; a coordinate without Z gets
            // 0, and hasZ is set when any coordinate has a Z.
            Nts.Geometry geometry = new WKTReader().Read(wktString);
            bool hasZ = geometry.Coordinates.Any(c => !double.IsNaN(c.Z));
            Func<Nts.Geometry, IEnumerable<Coordinate3D>> points = g => g.Coordinates.Select(c => new Coordinate3D(c.X, c.Y, double.IsNaN(c.Z) ? 0 : c.Z));
            List<Nts.Geometry> members = Enumerable.Range(0, geometry.NumGeometries).Select(geometry.GetGeometryN).ToList();

            if (geometry is Nts.Point) return new MapPoint(points(geometry).First(), hasZ, spatialReference);
            if (geometry is Nts.MultiPoint) return new Multipoint(points(geometry), hasZ, spatialReference);
            // A lineal geometry keeps each line as its own part. A single LineString counts as one
            // member, so it gives one part.
            if (geometry is Nts.ILineal) return new Polyline(members.Select(points), hasZ, spatialReference);
            if (geometry is Nts.IPolygonal)
                return new Polygon(members.Cast<Nts.Polygon>().SelectMany(p => new[] { p.ExteriorRing }.Concat(p.InteriorRings)).Select(points), hasZ, spatialReference);
            throw new NotSupportedException("WKT geometry " + geometry.GeometryType);
        }
    }
}
