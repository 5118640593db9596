// Stand-in for ArcGIS Pro's cartographic information model (ArcGIS.Core.CIM) and its symbol and
// colour factories, part of the host program that is not rebuilt: the members the add-in calls.
using ArcGIS.Core.CIM;

namespace ArcGIS.Core.CIM
{
    public enum esriGeometryType { esriGeometryNull, esriGeometryPoint, esriGeometryMultipoint, esriGeometryPolyline, esriGeometryPolygon }

    public enum HorizontalAlignment { Left, Right, Center, Justify }

    public enum VerticalAlignment { Top, Center, Baseline, Bottom }

    /// <summary>
    /// Red, green and blue from 0 to 255; alpha from 0 (transparent) to 100 (opaque).
    /// </summary>
    public class CIMColor
    {
        public double R, G, B, Alpha;
    }

    public abstract class CIMSymbolLayer { }

    public class CIMStroke : CIMSymbolLayer
    {
        public CIMColor Color;
        public double Width;
    }

    public class CIMFill : CIMSymbolLayer
    {
        public CIMColor Color;
    }

    public class CIMMarkerGraphic
    {
        public CIMSymbol Symbol;
    }

    public class CIMVectorMarker : CIMSymbolLayer
    {
        public double Size;
        public CIMMarkerGraphic[] MarkerGraphics;
    }

    public abstract class CIMSymbol
    {
        public CIMSymbolReference MakeSymbolReference() { return new CIMSymbolReference { Symbol = this }; }
    }

    public abstract class CIMMultiLayerSymbol : CIMSymbol
    {
        public CIMSymbolLayer[] SymbolLayers;
    }

    public class CIMPolygonSymbol : CIMMultiLayerSymbol { }

    public class CIMLineSymbol : CIMMultiLayerSymbol { }

    public class CIMPointSymbol : CIMMultiLayerSymbol { }

    /// <summary>
    /// The text is drawn with the fill of its polygon symbol.
    /// </summary>
    public class CIMTextSymbol : CIMSymbol
    {
        public CIMPolygonSymbol Symbol;
        public double Height;
        public double OffsetX, OffsetY;
        public HorizontalAlignment HorizontalAlignment;
        public VerticalAlignment VerticalAlignment;
    }

    public class CIMSymbolReference
    {
        public CIMSymbol Symbol;
    }

    public abstract class CIMGraphic { }

    public class CIMTextGraphic : CIMGraphic
    {
        public ArcGIS.Core.Geometry.Geometry Shape;
        public CIMSymbolReference Symbol;
        public string Text;
    }
}

namespace ArcGIS.Desktop.Mapping
{
    public enum SimpleLineStyle { Solid, Dash, Dot }

    public enum SimpleFillStyle { Solid, Null }

    public enum SimpleMarkerStyle { Circle, Square }

    public class ColorFactory
    {
        public static readonly ColorFactory Instance = new ColorFactory();

        public CIMColor CreateRGBColor(double red, double green, double blue, double alpha)
        {
            return new CIMColor { R = red, G = green, B = blue, Alpha = alpha };
        }
    }

    public class SymbolFactory
    {
        public static readonly SymbolFactory Instance = new SymbolFactory();

        /// <summary>
        /// The line style is ignored in this stub, so dashed and dotted strokes come out solid,
        /// unlike ArcGIS Pro, which adds the dash pattern for them.
        /// </summary>
        public CIMStroke ConstructStroke(CIMColor color, double width, SimpleLineStyle lineStyle)
        {
            return new CIMStroke { Color = color, Width = width };
        }

        public CIMFill ConstructSolidFill(CIMColor color) { return new CIMFill { Color = color }; }

        /// <summary>
        /// Its layers are the outline, then the fill.
        /// </summary>
        public CIMPolygonSymbol ConstructPolygonSymbol(CIMColor fillColor, SimpleFillStyle fillStyle, CIMStroke outline)
        {
            // The fill style is ignored here, so SimpleFillStyle.Null still gets a solid fill
            // layer, unlike ArcGIS Pro, where it leaves the polygon unfilled.
            return new CIMPolygonSymbol { SymbolLayers = new CIMSymbolLayer[] { outline, ConstructSolidFill(fillColor) } };
        }

        public CIMLineSymbol ConstructLineSymbol(CIMStroke stroke) { return new CIMLineSymbol { SymbolLayers = new CIMSymbolLayer[] { stroke } }; }

        /// <summary>
        /// A vector marker of the given size whose one graphic is a polygon symbol in that colour.
        /// </summary>
        public CIMPointSymbol ConstructPointSymbol(CIMColor color, double size, SimpleMarkerStyle markerStyle)
        {
            // The marker style is ignored in this stub, so circles and squares give the same
            // symbol, unlike ArcGIS Pro, which shapes the marker by it.
            CIMPolygonSymbol polygonSymbol = ConstructPolygonSymbol(color, SimpleFillStyle.Solid, new CIMStroke { Color = color });
            CIMVectorMarker marker = new CIMVectorMarker { Size = size, MarkerGraphics = new[] { new CIMMarkerGraphic { Symbol = polygonSymbol } } };
            return new CIMPointSymbol { SymbolLayers = new CIMSymbolLayer[] { marker } };
        }

        public CIMTextSymbol ConstructTextSymbol(CIMColor color, double size)
        {
            return new CIMTextSymbol { Height = size, Symbol = new CIMPolygonSymbol { SymbolLayers = new CIMSymbolLayer[] { ConstructSolidFill(color) } } };
        }
    }
}
