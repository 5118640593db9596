// Stand-in for the viewer SDK's data types: coordinates, paths, bounds, colours, map objects and
// measurements, with WKT written in the invariant culture.
using System;
using System.Globalization;
using System.Linq;

namespace renvalio.mapping3d.sdk.viewer
{
    public static class Constants
    {
        public const string STARTUP_APP_STATE = "startup.app.state";
        public const string STARTUP_CRS = "startup.crs";
        public const string CRS_WGS84 = "4326";
    }

    public class Coordinate
    {
        public string crs;
        public double x;
        public double y;
        public double z;
        public bool is3D;

        public Coordinate(string crs, double x, double y, double z, bool is3D)
        {
            this.crs = crs;
            this.x = x;
            this.y = y;
            this.z = z;
            this.is3D = is3D;
        }

        public static Coordinate fromXY(string crs, double x, double y) { return new Coordinate(crs, x, y, 0, false); }

        public static Coordinate fromXYZ(string crs, double x, double y, double z) { return new Coordinate(crs, x, y, z, true); }

        internal string asText(bool withZ)
        {
            string text = x.ToString("R", CultureInfo.InvariantCulture) + " " + y.ToString("R", CultureInfo.InvariantCulture);
            return withZ ? text + " " + z.ToString("R", CultureInfo.InvariantCulture) : text;
        }

        public string asWKT() { return "POINT " + (is3D ? "Z " : "") + "(" + asText(is3D) + ")"; }
    }

    public class CoordinatePart
    {
        public string crs;
        public AList<Coordinate> points = new AList<Coordinate>(typeof(Coordinate));
    }

    public class CoordinatePath
    {
        public string crs;
        public AList<CoordinatePart> parts = new AList<CoordinatePart>(typeof(CoordinatePart));

        /// <summary>
        /// One WKT ring or line per part; Z is written for all points once any point is 3D.
        /// A ring is closed on its first point when it does not end there.
        /// </summary>
        private string asWKT(string type, bool closeRings)
        {
            bool withZ = parts.toArray().Any(part => part.points.toArray().Any(point => point.is3D));
            string[] texts = parts.toArray().Select(part =>
            {
                Coordinate[] points = part.points.toArray();
                if (closeRings && points.Length > 0 && (points[0].x != points[points.Length - 1].x || points[0].y != points[points.Length - 1].y))
                    points = points.Concat(new[] { points[0] }).ToArray();
                return "(" + string.Join(", ", points.Select(point => point.asText(withZ))) + ")";
            }).ToArray();
            return type + (withZ ? " Z " : " ") + "(" + string.Join(", ", texts) + ")";
        }

        public string asPolylineWKT() { return asWKT("MULTILINESTRING", false); }

        public string asPolygonWKT() { return asWKT("POLYGON", true); }
    }

    /// <summary>
    /// A rectangle that grows with each added point; it is valid once it holds one.
    /// </summary>
    public class Bounds
    {
        public string crs;
        public bool valid = false;
        public double minX, minY, maxX, maxY;

        public Bounds(string crs) { this.crs = crs; }

        public void addXY(double x, double y)
        {
            minX = valid ? Math.Min(minX, x) : x;
            minY = valid ? Math.Min(minY, y) : y;
            maxX = valid ? Math.Max(maxX, x) : x;
            maxY = valid ? Math.Max(maxY, y) : y;
            valid = true;
        }

        internal bool contains(Coordinate point)
        {
            return valid && point.x >= minX && point.x <= maxX && point.y >= minY && point.y <= maxY;
        }

        public override string ToString()
        {
            if (!valid) return "invalid bounds (CRS " + crs + ")";
            return string.Format(CultureInfo.InvariantCulture, "{0} {1} to {2} {3} (CRS {4})", minX, minY, maxX, maxY, crs);
        }
    }

    public class Color
    {
        public int red, green, blue, alpha;

        public Color(int red, int green, int blue, int alpha)
        {
            this.red = red;
            this.green = green;
            this.blue = blue;
            this.alpha = alpha;
        }

        public static Color fromRGBA(int red, int green, int blue, int alpha) { return new Color(red, green, blue, alpha); }
    }

    public class MapObject
    {
        public static readonly Type TYPE = typeof(MapObject);

        public Coordinate spatialPoint;
        public CoordinatePath spatialLine;
        public CoordinatePath spatialArea;
        public CoordinatePath symbolPath;
        public double symbolSize;
        public Color color;
        public Color fillColor;
        public double lineWidth;
        public string label;
        public Coordinate labelPosition;
        public Color labelColor;
        public double labelFontSize;
        public string objectId;

        /// <summary>
        /// Every coordinate of the point, line and area.
        /// </summary>
        internal Coordinate[] coordinates()
        {
            CoordinatePath[] paths = { spatialLine, spatialArea };
            return paths.Where(path => path != null).SelectMany(path => path.parts.toArray().SelectMany(part => part.points.toArray()))
                .Concat(spatialPoint != null ? new[] { spatialPoint } : new Coordinate[0]).ToArray();
        }
    }

    public class MeasureProperty
    {
        public string name;
        public string label;
        public string value;
        public string unit;
    }

    public class MeasureState
    {
        public AList<MapObject> mapObjects = new AList<MapObject>(MapObject.TYPE);
        public AList<MeasureProperty> properties = new AList<MeasureProperty>(typeof(MeasureProperty));
    }
}
