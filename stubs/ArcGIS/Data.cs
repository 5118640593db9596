// Stand-in for ArcGIS Pro's data and editing API (ArcGIS.Core.Data, ArcGIS.Desktop.Editing), part
// of the host program that is not rebuilt: tables of features held in memory.
using System;
using System.Collections.Generic;
using System.Linq;

using ArcGIS.Desktop.Mapping;

namespace ArcGIS.Core.Data
{
    public enum FieldType { SmallInteger, Integer, Single, Double, String, Date, OID, Geometry }

    public class Field
    {
        public string Name { get; }
        public FieldType FieldType { get; }

        public Field(string name, FieldType fieldType)
        {
            Name = name;
            FieldType = fieldType;
        }
    }

    public class TableDefinition
    {
        private readonly List<Field> fields;

        internal TableDefinition(IEnumerable<Field> fields) { this.fields = fields.ToList(); }

        /// <summary>
        /// The index of the field of that name in any case, or -1.
        /// </summary>
        public int FindField(string name) { return fields.FindIndex(field => string.Equals(field.Name, name, StringComparison.OrdinalIgnoreCase)); }

        public IReadOnlyList<Field> GetFields() { return fields; }
    }

    public class Row : IDisposable
    {
        private readonly long objectId;
        private readonly Dictionary<string, object> values;

        internal Row(long objectId, Dictionary<string, object> values)
        {
            this.objectId = objectId;
            this.values = new Dictionary<string, object>(values, StringComparer.OrdinalIgnoreCase);
        }

        public long GetObjectID() { return objectId; }

        public object this[string fieldName] { get { object value; values.TryGetValue(fieldName, out value); return value; } }

        /// <summary>
        /// A row held in memory has no handle to release.
        /// </summary>
        public void Dispose() { }
    }

    public class Feature : Row
    {
        internal Feature(long objectId, Dictionary<string, object> values) : base(objectId, values) { }

        public ArcGIS.Core.Geometry.Geometry GetShape() { return this["SHAPE"] as ArcGIS.Core.Geometry.Geometry; }
    }

    public class QueryFilter { }

    public class RowCursor : IDisposable
    {
        private readonly IEnumerator<Row> rows;

        internal RowCursor(IEnumerable<Row> rows) { this.rows = rows.ToList().GetEnumerator(); }

        public bool MoveNext() { return rows.MoveNext(); }

        public Row Current { get { return rows.Current; } }

        public void Dispose() { rows.Dispose(); }
    }

    /// <summary>
    /// The features of a feature layer; the shape is stored under SHAPE.
    /// </summary>
    public class Table
    {
        private readonly TableDefinition definition;
        private readonly List<Feature> features = new List<Feature>();

        internal Table(IEnumerable<Field> fields) { definition = new TableDefinition(fields); }

        public TableDefinition GetDefinition() { return definition; }

        /// <summary>
        /// The query filter and the recycling flag are ignored here, so every row comes back in the
        /// order it was added. In ArcGIS Pro, a filter with a WhereClause limits the rows returned.
        /// </summary>
        public RowCursor Search(QueryFilter queryFilter, bool useRecyclingCursor)
        {
            lock (features) return new RowCursor(features);
        }

        internal long Add(Dictionary<string, object> values)
        {
            lock (features)
            {
                features.Add(new Feature(features.Count + 1, values));
                return features.Count;
            }
        }
    }

    public class Selection
    {
        private readonly Table table;
        private readonly List<long> objectIds;

        internal Selection(Table table, IEnumerable<long> objectIds)
        {
            this.table = table;
            this.objectIds = objectIds.ToList();
        }

        /// <summary>
        /// The filter is ignored here as well. The rows come from a full table scan, kept when
        /// their object id is in the selection.
        /// </summary>
        public RowCursor Search(QueryFilter queryFilter, bool useRecyclingCursor)
        {
            List<Row> rows = new List<Row>();
            RowCursor cursor = table.Search(queryFilter, useRecyclingCursor);
            while (cursor.MoveNext()) if (objectIds.Contains(cursor.Current.GetObjectID())) rows.Add(cursor.Current);
            return new RowCursor(rows);
        }
    }
}

namespace ArcGIS.Desktop.Editing
{
    /// <summary>
    /// Creates are queued and carried out together by Execute.
    /// </summary>
    public class EditOperation
    {
        private readonly List<Action> edits = new List<Action>();

        public string Name { get; set; }

        public void Create(MapMember mapMember, Dictionary<string, object> attributes)
        {
            edits.Add(() => ((FeatureLayer)mapMember).GetTable().Add(attributes));
        }

        /// <summary>
        /// This always returns true, without checking the attributes against the table's fields. In
        /// ArcGIS Pro, Execute returns false when an edit fails.
        /// </summary>
        public bool Execute()
        {
            foreach (Action edit in edits) edit();
            edits.Clear();
            return true;
        }
    }
}
