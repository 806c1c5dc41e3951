// Stand-in for the ODA drawings SDK (database and host services in Teigha.TD), written from the
// calls that src/ makes. It reads and writes its own plain text drawing files, one tab-separated
// record a line: VERSION, LTYPE, LAYER, BLOCK, INSERT, ATTRIB and any other entity kind (README.md).
using System.Collections.Generic;
using System.IO;
using Teigha.Core;

namespace Teigha.TD
{
    public enum SaveType { kDwg }

    public enum OpenMode { kForRead, kForWrite }

    public static class TD_Db
    {
        /// <summary>
        /// Empty in this stub. In the SDK, odInitialize starts the drawing runtime that later reads
        /// and writes need, and odUninitialize, also empty here, ends it.
        /// </summary>
        public static void odInitialize(RxSystemServicesImpl systemServices)
        {
        }

        public static void odUninitialize()
        {
        }
    }

    public class ExHostAppServices
    {
        /// <summary>
        /// disableOutput and setMtMode do nothing in this stub. In the SDK, they switch off the
        /// host's messages and set its multi-threading mode.
        /// </summary>
        public void disableOutput(bool disable)
        {
        }

        public void setMtMode(int mode)
        {
        }

        public OdDbDatabase readFile(string fileName)
        {
            return OdDbDatabase.read(fileName);
        }
    }

    public class OdDbDatabase
    {
        private readonly string fileName;
        private string version;
        private readonly List<OdDbObject> records = new List<OdDbObject>();
        private readonly OdDbBlockTable blockTable = new OdDbBlockTable();
        private readonly OdDbLayerTable layerTable = new OdDbLayerTable();
        private readonly OdDbLinetypeTable linetypeTable = new OdDbLinetypeTable();

        private OdDbDatabase(string fileName)
        {
            this.fileName = fileName;
        }

        /// <summary>
        /// Reads a drawing file. The first line must be VERSION, an INSERT or other entity must
        /// follow a BLOCK and an ATTRIB must follow its INSERT; otherwise OdError names the line.
        /// </summary>
        internal static OdDbDatabase read(string fileName)
        {
            var db = new OdDbDatabase(fileName);
            string[] lines = File.ReadAllLines(fileName);
            OdDbBlockTableRecord block = null;
            OdDbBlockReference insert = null;
            for (int n = 0; n < lines.Length; n++)
            {
                string[] fields = lines[n].Split('\t');
                string kind = fields[0];
                int needed = kind == "LAYER" ? 4 : kind == "ATTRIB" ? 3 : 2;
                OdDbObject record = null;
                if (fields.Length >= needed && (n == 0) == (kind == "VERSION"))
                {
                    switch (kind)
                    {
                        case "VERSION":
                            db.version = fields[1];
                            continue;
                        case "LTYPE":
                            record = new OdDbLinetypeTableRecord(fields);
                            db.linetypeTable.records.Add((OdDbLinetypeTableRecord)record);
                            break;
                        case "LAYER":
                            record = new OdDbLayerTableRecord(fields);
                            db.layerTable.records.Add((OdDbLayerTableRecord)record);
                            break;
                        case "BLOCK":
                            block = new OdDbBlockTableRecord(fields);
                            insert = null;
                            record = block;
                            db.blockTable.records.Add(block);
                            break;
                        case "ATTRIB":
                            if (insert != null)
                            {
                                record = new OdDbAttribute(fields);
                                insert.attributes.Add(record);
                            }
                            break;
                        default:
                            if (block != null)
                            {
                                record = kind == "INSERT" ? new OdDbBlockReference(fields) : new OdDbObject(fields);
                                insert = record as OdDbBlockReference;
                                block.entities.Add(record);
                            }
                            break;
                    }
                }
                if (record == null)
                {
                    throw new OdError(string.Format("{0}, line {1}: not a drawing record, out of place or short of fields: {2}", fileName, n + 1, lines[n]));
                }
                db.records.Add(record);
            }
            if (db.version == null)
            {
                throw new OdError(string.Format("{0}, line 1: a drawing file starts with VERSION", fileName));
            }
            return db;
        }

        public OdDbObjectId getBlockTableId()
        {
            return blockTable.objectId();
        }

        public OdDbObjectId getLayerTableId()
        {
            return layerTable.objectId();
        }

        public OdDbObjectId getLinetypeTableId()
        {
            return linetypeTable.objectId();
        }

        public string getFilename()
        {
            return fileName;
        }

        public string originalFileVersion()
        {
            return version;
        }

        /// <summary>
        /// Writes every record back in the order it was read, with the changes made since.
        /// </summary>
        public void writeFile(string fileName, SaveType fileType, string fileVersion, bool flag)
        {
            // fileType and flag are ignored and text is written, where the SDK writes a DWG. The
            // VERSION line takes fileVersion, not the version that was read.
            var lines = new List<string> { "VERSION\t" + fileVersion };
            foreach (OdDbObject record in records)
            {
                lines.Add(string.Join("\t", record.fields));
            }
            File.WriteAllLines(fileName, lines);
        }
    }
}
