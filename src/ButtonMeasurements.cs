/*
 * Toolbar button that, once the plugin instance exists, queues doSaveMeasurement through
 * QueuedTask.Run; until then, clicks do nothing.
 */
using ArcGIS.Desktop.Mapping;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Threading.Tasks;

namespace plugin_3dm_arcgispro
{
  class ButtonMeasurements: Button
  {
    protected override void OnClick()
    {
      if (plugin_3dm_arcgispro.PluginArcGIS.INSTANCE != null)
        QueuedTask.Run(() => { plugin_3dm_arcgispro.PluginArcGIS.INSTANCE.doSaveMeasurement(); });
    }
  }
}
