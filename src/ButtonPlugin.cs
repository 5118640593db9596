using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Threading.Tasks;

namespace plugin_3dm_arcgispro
{
  /// <summary>
  /// The first click creates the plugin, once even when clicked again while it is queued; each later
  /// click restarts the existing one.
  /// </summary>
  class ButtonPlugin: Button
  {
    protected override void OnClick()
    {
      // Both branches run on the worker thread, so the constructor and restart never run on the UI
      // thread.
      if (plugin_3dm_arcgispro.PluginArcGIS.INSTANCE== null)
      { QueuedTask.Run(() => { if (plugin_3dm_arcgispro.PluginArcGIS.INSTANCE== null) plugin_3dm_arcgispro.PluginArcGIS.INSTANCE = new PluginArcGIS(); });
      }
      else
      { QueuedTask.Run(() => { plugin_3dm_arcgispro.PluginArcGIS.INSTANCE.restart(); });
      }
    }
  }
}
