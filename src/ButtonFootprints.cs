/*
 * Toolbar button that toggles footprint display in the running plugin instance. On the first click
 * it loads an enabled and a disabled image from the Images folder beside the assembly. When an
 * instance exists, it flips the flag, shows the matching image and passes the new state to
 * doShowFootprints.
 */
using System;
using System.Reflection;

using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Editing;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Threading.Tasks;

using ArcGIS.Desktop.Mapping;

namespace plugin_3dm_arcgispro
{
  class ButtonFootprints: Button
  {
    private System.Windows.Media.Imaging.BitmapImage enableImage= null;
    private System.Windows.Media.Imaging.BitmapImage disableImage= null;
    /// <summary>
    /// Starts true, so the first click that reaches the plugin hides footprints and shows the
    /// disabled image.
    /// </summary>
    private bool visibleFootprints= true;

    protected override void OnClick()
    {
      if (this.enableImage== null)
      { String pathAssembly= System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        this.enableImage = new System.Windows.Media.Imaging.BitmapImage(new Uri(pathAssembly+ "\\Images\\SDK-Plugin-Toolbar-1-Footprints-Enabled-32.png"));
        this.disableImage= new System.Windows.Media.Imaging.BitmapImage(new Uri(pathAssembly+ "\\Images\\SDK-Plugin-Toolbar-1-Footprints-Disabled-32.png"));
      }

      if (plugin_3dm_arcgispro.PluginArcGIS.INSTANCE!= null)
      { this.visibleFootprints = !this.visibleFootprints;
        this.LargeImage = this.visibleFootprints ? this.enableImage : this.disableImage;
        plugin_3dm_arcgispro.PluginArcGIS.INSTANCE.doShowFootprints(this.visibleFootprints);
      }
    }
  }
}
