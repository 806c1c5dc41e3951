// Stand-in for the ODA drawings SDK (objects, tables and iterators in Teigha.TD), written from the
// calls that src/ makes. Each record keeps the tab-separated fields of its line in the drawing
// file, and the setters change those fields, so writeFile saves the changes.
using System;
using System.Collections.Generic;

namespace Teigha.TD
{
    public class OdDbObject
    {
        internal readonly string[] fields;

        internal OdDbObject(string[] fields)
        {
            this.fields = fields;
        }

        public OdDbObjectId objectId()
        {
            return new OdDbObjectId(this);
        }
    }

    public class OdDbObjectId
    {
        private readonly OdDbObject target;

        internal OdDbObjectId(OdDbObject target)
        {
            this.target = target;
        }

        public bool isNull()
        {
            return target == null;
        }

        public OdDbObject safeOpenObject()
        {
            return target;
        }

        /// <summary>
        /// openMode is ignored here, where the SDK opens the object for reading or writing as
        /// asked. A null id gives null here, where the SDK's safeOpenObject throws.
        /// </summary>
        public OdDbObject safeOpenObject(OpenMode openMode)
        {
            return target;
        }
    }

    public class OdDbObjectIterator
    {
        private readonly IReadOnlyList<OdDbObject> items;
        internal int position;

        internal OdDbObjectIterator(IReadOnlyList<OdDbObject> items)
        {
            this.items = items;
        }

        public bool done()
        {
            return position >= items.Count;
        }

        public void step()
        {
            position++;
        }

        public OdDbObjectId objectId()
        {
            return items[position].objectId();
        }
    }

    public class OdDbSymbolTableIterator : OdDbObjectIterator
    {
        internal OdDbSymbolTableIterator(IReadOnlyList<OdDbObject> records) : base(records)
        {
        }

        public void start()
        {
            position = 0;
        }

        public OdDbObjectId getRecordId()
        {
            return objectId();
        }
    }

    public class OdDbLinetypeTableIterator : OdDbSymbolTableIterator
    {
        internal OdDbLinetypeTableIterator(IReadOnlyList<OdDbObject> records) : base(records)
        {
        }
    }

    public class OdDbSymbolTable<TRecord> : OdDbObject where TRecord : OdDbSymbolTableRecord
    {
        internal readonly List<TRecord> records = new List<TRecord>();

        internal OdDbSymbolTable() : base(null)
        {
        }

        public virtual OdDbSymbolTableIterator newIterator()
        {
            return new OdDbSymbolTableIterator(records);
        }
    }

    public class OdDbBlockTable : OdDbSymbolTable<OdDbBlockTableRecord>
    {
    }

    public class OdDbLinetypeTable : OdDbSymbolTable<OdDbLinetypeTableRecord>
    {
        public override OdDbSymbolTableIterator newIterator()
        {
            return new OdDbLinetypeTableIterator(records);
        }
    }

    public class OdDbLayerTable : OdDbSymbolTable<OdDbLayerTableRecord>
    {
        /// <summary>
        /// Finds a layer by name ignoring case; the id is null when there is none.
        /// </summary>
        public OdDbObjectId getAt(string name)
        {
            return new OdDbObjectId(records.Find(r => r.getName().Equals(name, StringComparison.OrdinalIgnoreCase)));
        }
    }

    public class OdDbSymbolTableRecord : OdDbObject
    {
        internal OdDbSymbolTableRecord(string[] fields) : base(fields)
        {
        }

        public string getName()
        {
            return fields[1];
        }
    }

    public class OdDbLinetypeTableRecord : OdDbSymbolTableRecord
    {
        internal OdDbLinetypeTableRecord(string[] fields) : base(fields)
        {
        }
    }

    /// <summary>
    /// LAYER name, colour as text, line type name.
    /// </summary>
    public class OdDbLayerTableRecord : OdDbSymbolTableRecord
    {
        internal OdDbLayerTableRecord(string[] fields) : base(fields)
        {
        }

        /// <summary>
        /// Keeps the colour as it is now; later changes to the OdCmColor object do not reach the layer.
        /// </summary>
        public void setColor(OdCmColor color)
        {
            fields[2] = color.ToString();
        }

        public void setLinetypeObjectId(OdDbObjectId linetypeId)
        {
            fields[3] = ((OdDbLinetypeTableRecord)linetypeId.safeOpenObject()).getName();
        }
    }

    public class OdDbBlockTableRecord : OdDbSymbolTableRecord
    {
        internal readonly List<OdDbObject> entities = new List<OdDbObject>();

        internal OdDbBlockTableRecord(string[] fields) : base(fields)
        {
        }

        /// <summary>
        /// Decides by the *Model_Space and *Paper_Space name prefixes, where the SDK asks whether
        /// the block has a layout.
        /// </summary>
        public bool isLayout()
        {
            return getName().StartsWith("*Model_Space", StringComparison.OrdinalIgnoreCase)
                || getName().StartsWith("*Paper_Space", StringComparison.OrdinalIgnoreCase);
        }

        public OdDbObjectIterator newIterator()
        {
            return new OdDbObjectIterator(entities);
        }
    }

    /// <summary>
    /// INSERT handle, followed in the file by its ATTRIB records.
    /// </summary>
    public class OdDbBlockReference : OdDbObject
    {
        internal readonly List<OdDbObject> attributes = new List<OdDbObject>();

        internal OdDbBlockReference(string[] fields) : base(fields)
        {
        }

        public static OdDbBlockReference cast(OdDbObject obj)
        {
            return obj as OdDbBlockReference;
        }

        public OdDbObjectIterator attributeIterator()
        {
            return new OdDbObjectIterator(attributes);
        }

        public string handle()
        {
            return fields[1];
        }
    }

    /// <summary>
    /// ATTRIB tag, value.
    /// </summary>
    public class OdDbAttribute : OdDbObject
    {
        internal OdDbAttribute(string[] fields) : base(fields)
        {
        }

        public string tag()
        {
            return fields[1];
        }

        public string textString()
        {
            return fields[2];
        }

        public void setTextString(string text)
        {
            fields[2] = text;
        }
    }
}
