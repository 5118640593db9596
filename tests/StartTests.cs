using System.IO;

using ArcGIS.Desktop.Framework;
using plugin_3dm_arcgispro;
using renvalio.mapping3d.sdk.viewer;
using Xunit;

namespace tests
{
    public class StartTests
    {
        [Fact]
        public void FirstClickStartsThePluginWithTheConfiguration()
        {
            Viewer3DM viewer = Host.Start("viewer.quality = high\n=ignored\nno separator\n" + Constants.STARTUP_CRS + "=3395");

            Assert.Equal("ArcGIS Pro Plugin by Example Vendor", viewer.applicationName);
            Assert.True(viewer.connected);
            Assert.Equal(new[] { Constants.STARTUP_CRS, "viewer.quality" }, viewer.settings.listKeys().toArray());
            Assert.Equal("3395", viewer.settings.get(Constants.STARTUP_CRS));
            Assert.Equal("high", viewer.settings.get("viewer.quality"));
            Assert.Contains("Read configuration 'viewer.quality' value 'high'", Host.Log());
            Assert.Contains("Created ArcGIS plugin", Host.Log());
        }
    }
}
