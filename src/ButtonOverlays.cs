/*
 * Toolbar button that queues doAddOverlays on the plugin instance through QueuedTask.Run, and does
 * nothing until the instance exists.
 */
using ArcGIS.Desktop.Mapping;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Threading.Tasks;

namespace plugin_3dm_arcgispro
{
  class ButtonOverlays: Button
  {
    protected override void OnClick()
    {
      if (PluginArcGIS.INSTANCE!= null)
        QueuedTask.Run(() => { PluginArcGIS.INSTANCE.doAddOverlays(); });
    }
  }
}
