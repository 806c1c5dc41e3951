/*
 * Looks up drawing objects by name in a Teigha database or block reference. A layer id comes from
 * the layer table's own lookup. Linetype records and block attributes are found by walking an
 * iterator and comparing names or tags with InvariantCultureIgnoreCase. Each object is opened for
 * read only, and both scans return null when nothing matches.
 */
using System;
using Teigha.TD;

namespace AldaVio.ODA
{
    internal class FindODAObjects
    {
        public static Teigha.TD.OdDbObjectId FindLayerByName(Teigha.TD.OdDbDatabase pDb, string layerName)
        {
            Teigha.TD.OdDbLayerTable pLayerTable = (Teigha.TD.OdDbLayerTable)pDb.getLayerTableId().safeOpenObject(Teigha.TD.OpenMode.kForRead);

            // This relies on the layer table's getAt matching, not on the case-insensitive
            // comparison the two scans below use.
            return pLayerTable.getAt(layerName);
        }
        public static Teigha.TD.OdDbLinetypeTableRecord FindLineTypeByName(Teigha.TD.OdDbDatabase pDb, string lineTypeName)
        {
            Teigha.TD.OdDbLinetypeTable pLTT = (Teigha.TD.OdDbLinetypeTable)pDb.getLinetypeTableId().safeOpenObject(Teigha.TD.OpenMode.kForRead);
            Teigha.TD.OdDbLinetypeTableIterator ltti = pLTT.newIterator() as Teigha.TD.OdDbLinetypeTableIterator;
            // start places the iterator on the first record; step must run on each non-matching
            // pass or done never turns true.
            ltti.start();
            while (!ltti.done())
            {
                Teigha.TD.OdDbLinetypeTableRecord pRecord = (Teigha.TD.OdDbLinetypeTableRecord)ltti.getRecordId().safeOpenObject(Teigha.TD.OpenMode.kForRead);

                if (pRecord.getName().Equals(lineTypeName, StringComparison.InvariantCultureIgnoreCase))
                {
                    // The first match in table order is returned, still opened for read only.
                    return pRecord;
                }
                ltti.step();

            }
            return null;

        }
        public static Teigha.TD.OdDbAttribute FindAttributeByTag(Teigha.TD.OdDbBlockReference insert, string tagString)
        {
            Teigha.TD.OdDbObjectIterator attrIter = insert.attributeIterator();
            while (!attrIter.done())
            {
                Teigha.TD.OdDbAttribute pAttr = (Teigha.TD.OdDbAttribute)attrIter.objectId().safeOpenObject(Teigha.TD.OpenMode.kForRead);

                // The first attribute whose tag matches ignoring case wins, so a later attribute
                // with a duplicate tag is never reached.
                if (pAttr.tag().Equals(tagString, StringComparison.InvariantCultureIgnoreCase))
                {
                    
                    return pAttr;
                }
                attrIter.step();

            }
            return null;

        }
    }
}
