/*
 * Map tool that sends a clicked map position to the 3D viewer, as the requested pick position when
 * pick mode is on and otherwise as the new focus position.
 */
using System.Drawing;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Mapping;

using renvalio.mapping3d.sdk.viewer;

namespace plugin_3dm_arcgispro
{
    internal class ToolPickLocation : MapTool
    {
        public static string DAML_ID = "plugin_3dm_arcgispro_ToolPickLocation";

        /// <summary>
        /// Holds the most recently constructed tool so PluginArcGIS can switch it into pick mode.
        /// </summary>
        public static ToolPickLocation INSTANCE = null;

        internal bool pickPositionMode = false;

        public ToolPickLocation()
        {
            IsSketchTool = false;
            SketchType = SketchGeometryType.Point;
            SketchOutputMode = SketchOutputMode.Screen;
            INSTANCE = this;
        }

        protected override void OnToolMouseDown(MapViewMouseButtonEventArgs e)
        {
            // Marking the left-button press handled is what makes the MapTool base call
            // HandleMouseDownAsync for it.
            if (e.ChangedButton == MouseButton.Left) e.Handled = true;
        }

        protected override Task HandleMouseDownAsync(MapViewMouseButtonEventArgs e)
        {
            return QueuedTask.Run(() =>
            {
                if (PluginArcGIS.INSTANCE != null && PluginArcGIS.INSTANCE.isReady())
                {
                    // ClientToMap and Project run inside QueuedTask; the point is projected to the
                    // viewer CRS and sent as 2D only.
                    MapPoint p1 = MapView.Active.ClientToMap(e.ClientPoint);
                    MapPoint p2 = GeometryEngine.Instance.Project(p1, MapObjects.VIEWER_CRS) as MapPoint;

                    Viewer3DM viewer = PluginArcGIS.INSTANCE.getViewer();

                    Coordinate coordinate = Coordinate.fromXY("" + MapObjects.VIEWER_CRS_CODE, p2.X, p2.Y);
                    if (pickPositionMode) viewer.setPickPosition(coordinate);
                    else viewer.setFocusPosition(coordinate);
                }

                // Cleared after every click, even when the viewer is not ready, so pick mode
                // covers one click and later clicks set focus.
                pickPositionMode = false;
            });
        }
    }
}
