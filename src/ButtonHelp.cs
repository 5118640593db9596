/*
 * Toolbar button that passes a fixed knowledge-base web address to Process.Start on each click.
 */
using System;
using System.Diagnostics;

using ArcGIS.Desktop.Mapping;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;

namespace plugin_3dm_arcgispro
{
  class ButtonHelp: Button
  {
    protected override void OnClick()
    {
      String url= "https://www.renvalio.com/kb/";
      Process.Start(url);
    }
  }
}
