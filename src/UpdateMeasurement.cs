/*
 * Tracks the viewer's current measurement and can save it as a new feature. A polling half, gated
 * like the other updaters at 100 ms, fetches the measure state in the background, keeps it in
 * measureState and shows its map objects in a layer. doSaveMeasurement takes the last fetched
 * state and builds a geometry from its first map object to match the single selected feature
 * layer. It fills attributes from configuration defaults and then from the measurement's
 * properties, and creates the feature in one edit operation.
 */
using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Editing;
using ArcGIS.Desktop.Mapping;
using com.nordenia.tool.message;
using renvalio.mapping3d.sdk.viewer;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace plugin_3dm_arcgispro {
  class UpdateMeasurement {
    MapObjectLayer layer;
    PluginArcGIS viewerHost;

    long updateTime;
    long lastRequestTime;
    bool isUpdating;
    /// <summary>
    /// Replaced on each poll, including by null when the viewer returns none.
    /// </summary>
    MeasureState measureState;
    AList<MapObject> mapObjects;

    internal UpdateMeasurement(MapObjectLayer layer, PluginArcGIS viewerHost) {
      this.layer = layer;
      this.viewerHost = viewerHost;
      updateTime = 0;
      lastRequestTime = 0;
      isUpdating = false;
      measureState = null;
      mapObjects = null;
    }

    internal void updatedMeasurement() {
      updateTime = DateTime.Now.Ticks;
    }

    internal void checkForUpdates() {
      if (isUpdating != false) return;

      // check for a new request after the last update time
      if (lastRequestTime > updateTime) return;

      // check for more requests on a 100 ms interval
      long now = DateTime.Now.Ticks;
      if (lastRequestTime > 0 && now < lastRequestTime + (100 * 10 * 1000)) return;

      // check for measurement updates on a 100 ms interval
      if (updateTime > 0 && now < updateTime + (100 * 10 * 1000)) return;

      isUpdating = true;
      lastRequestTime = now;

      Task.Run(() => update());
    }

    void update() {
      try {
        Message.WriteLine("Requesting measurement");
        measureState = viewerHost.getViewer().getMeasureState();
        // When the state is null, mapObjects keeps its previous value, so the layer is refreshed
        // with the last known objects rather than cleared.
        if(measureState != null) mapObjects = measureState.mapObjects;
        if(mapObjects != null) Message.WriteLine("Got " + mapObjects.size() + " mapobjects");

        isUpdating = false;
        layer.update(mapObjects);

        viewerHost.RequestMapUpdate("updated measurement");

      } catch(Exception exc) {
        Message.WriteLine("Error while updating measurement: " + exc);
        isUpdating = false;
      }
    }

    /// <summary>
    /// Writes one converted value into featureAttributes under the field's real name. It does
    /// nothing when the name or value is null, the table has no such field, the type is unsupported
    /// or the text does not parse. An existing entry for the same field is overwritten, which is
    /// how later calls win over earlier ones.
    /// </summary>
    static void setAttribute(TableDefinition attributeFields, Dictionary<string, object> featureAttributes, string propertyName, string propertyValue) {
      if(propertyName == null) return;
      if(propertyValue == null) return;
      int index = attributeFields.FindField(propertyName);
      if(index < 0) return;

      Field field = attributeFields.GetFields()[index];
      Message.WriteLine("Found attribute '" + field.Name + "' type " + field.FieldType + " for value '" + propertyValue + "'");

      object propertyObject = null;
      try {
        // Numbers are parsed with the invariant culture, so '2.5' reads as 2.5 whatever the system
        // locale; both integer types go through a double and are truncated, so '3.9' becomes 3 and
        // '-3.9' becomes -3.
        if (field.FieldType == FieldType.String) propertyObject = propertyValue; 
        else if (field.FieldType == FieldType.Double) propertyObject = Convert.ToDouble(propertyValue, CultureInfo.InvariantCulture);
        else if (field.FieldType == FieldType.Single) propertyObject = Convert.ToSingle(propertyValue, CultureInfo.InvariantCulture);
        else if (field.FieldType == FieldType.Integer) propertyObject = (int)Convert.ToDouble(propertyValue, CultureInfo.InvariantCulture);
        else if (field.FieldType == FieldType.SmallInteger) propertyObject = (int)Convert.ToDouble(propertyValue, CultureInfo.InvariantCulture);
        else Message.WriteLine("Attribute type not supported");
      } catch(FormatException) {
        Message.WriteLine("Attribute value is not a number");
      }

      if(propertyObject != null) {
        featureAttributes[field.Name] = propertyObject;
      }
    }

    internal void doSaveMeasurement(MapView mapView) {
      Message.WriteLine("Adding the measurement to the current layer");
      // measureState is written by the background poll, so this reads it once and uses whatever
      // state the last successful request returned.
      MeasureState measureState = this.measureState;
      if(measureState == null) { Message.WriteLine("There is no current measurement"); return; }

      if(measureState.properties != null) {
        Message.WriteLine("The properties of the measurement are:");
        for(int pass=0; pass<measureState.properties.size(); pass++) {
          MeasureProperty property = measureState.properties.get(pass);
          if(property.name != null) Message.WriteLine(">name: '" + property.name + "'");
          if(property.label != null) Message.WriteLine(">label: '" + property.label + "'");
          if(property.value != null) Message.WriteLine(">value: '" + property.value + "'");
          if(property.unit != null) Message.WriteLine(">unit: '" + property.unit + "'");
        }
      }

      // Exactly one layer must be selected; with none or several there is no target and nothing is
      // saved.
      int selectionCount = mapView.GetSelectedLayers().Count;
      if(selectionCount != 1) { Message.WriteLine("There is no single selected layer to add to"); return; }

      Layer layer = mapView.GetSelectedLayers()[0];
      if((layer is FeatureLayer) == false) { Message.WriteLine("The current layer '" + layer.Name + "' is not a feature layer"); return; }
      FeatureLayer featureLayer = (FeatureLayer)layer;

      esriGeometryType esriGeometryType = featureLayer.ShapeType;
      Geometry geometry = null;

      // Only the first map object of the state becomes the feature; any others are ignored.
      if(measureState.mapObjects.size() < 1) { Message.WriteLine("The measure state does not have a mapobject");  return; }
      MapObject mapObject = measureState.mapObjects.get(0);

      // The layer's shape type picks the geometry, and the measurement must carry the matching
      // spatial part; a line measurement saved to a point layer stops here.
      if(esriGeometryType == esriGeometryType.esriGeometryPoint) {
        if(mapObject.spatialPoint == null) { Message.WriteLine("Cannot add a non-point measurement to a point layer"); return; }
        Message.WriteLine("Creating a point geometry");
        geometry = MapObjects.getPointGeometry(mapObject);
      }
      if(esriGeometryType == esriGeometryType.esriGeometryPolyline) {
        if(mapObject.spatialLine == null) { Message.WriteLine("Cannot add a non-line measurement to a line layer"); return; }
        Message.WriteLine("Creating a line geometry");
        geometry = MapObjects.getLineGeometry(mapObject);
      }
      if(esriGeometryType == esriGeometryType.esriGeometryPolygon) {
        if(mapObject.spatialArea == null) { Message.WriteLine("Cannot add a non-area measurement to an area layer"); return; }
        Message.WriteLine("Creating an area geometry");
        geometry = MapObjects.getAreaGeometry(mapObject);
      }
      // Reached with null when the layer type is none of the three, such as a multipoint layer.
      if(geometry == null) { Message.WriteLine("The current layer geometry is neither point, line or polygon"); return; }

      // The geometry from the helpers is projected so the new feature lands in the target layer's
      // coordinate system.
      geometry = GeometryEngine.Instance.Project(geometry, layer.GetSpatialReference());
      Dictionary<string, object> featureAttributes = new Dictionary<string, object>();
      featureAttributes["SHAPE"] = geometry;

      // apply attribute values
      TableDefinition attributeFields = featureLayer.GetTable().GetDefinition();

      AMap<string> config = viewerHost.readConfigurationFile();
      string[] propertyKeys = config.listKeys().toArray();

      // apply defaults from the configuration 
      foreach(string propertyKey in propertyKeys) {
        if(propertyKey.StartsWith("default.attribute.value.")) {
          // A key 'default.attribute.value. Owner ' yields field name 'Owner' after the prefix is
          // cut and the rest trimmed; the value itself is not trimmed.
          string propertyName = propertyKey.Substring("default.attribute.value.".Length).Trim();
          string propertyValue = config.get(propertyKey);
          Message.WriteLine("Applying default attribute '" + propertyName + "' value '" + propertyValue + "'");
          setAttribute(attributeFields, featureAttributes, propertyName, propertyValue);
        }
      }

      // apply attributes from the measurement state
      if(measureState.properties != null) {
        // Applied after the defaults, so a measure property naming the same field overwrites the
        // configured default.
        for(int pass=0; pass<measureState.properties.size(); pass++) {
          MeasureProperty property = measureState.properties.get(pass);
          Message.WriteLine("Applying measure property '" + property.name + "' value '" + property.value + "'");
          setAttribute(attributeFields, featureAttributes, property.name, property.value);
        }
      }

      Message.WriteLine("Adding the new features to current layer '" + layer.Name + "'");
      EditOperation editOperation = new EditOperation();
      editOperation.Name = "3D Mapping measurement save to feature";
      // Create only queues the new feature; Execute runs the operation and returns whether it
      // succeeded, which is only logged here.
      editOperation.Create(featureLayer, featureAttributes);
      bool editResult = editOperation.Execute();
      if(editResult == true) Message.WriteLine("The features were committed"); else Message.WriteLine("The features were not committed");
    }

  }
}
