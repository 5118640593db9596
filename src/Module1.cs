using System.Linq;

using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Mapping;

namespace plugin_3dm_arcgispro
{
  internal class Module1 : Module
  {
    private static Module1 _this = null;

    /// <summary>
    /// Retrieve the active instance of this module.
    /// </summary>
    public static Module1 Current
    {
      get 
      {
        // Caches the module found by this id, which must match the module id in the add-in config.
        return Module1._this = Module1._this ?? (Module1)FrameworkApplication.FindModule("plugin_3dm_arcgispro_Module");
      }
    }

    #region Overrides
    /// <summary>
    /// Called by Framework when ArcGIS Pro is closing
    /// </summary>
    /// <returns>False to prevent Pro from closing, otherwise True</returns>
    protected override bool CanUnload()
    {
      // Always lets ArcGIS Pro close.
      return true;
    }

    #endregion Overrides

  }
}
