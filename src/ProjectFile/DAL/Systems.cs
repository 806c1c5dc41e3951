/*
 * Holds one system edit from the project file, and SystemsCollection is a plain list of such
 * edits. ToString shows only the new side, Sysname@QualifiedLocation, so Sysname SYS10 with
 * QualifiedLocation LCP B1.2-4 gives SYS10@LCP B1.2-4.
 */
using System.Collections.Generic;

namespace AldaVio.ProjectFile.DAL
{
    /// <summary>
    /// A system, found by OldSysName and OldQualifiedLocation and given the new values.
    /// </summary>
    public class Systems
    {
        public string OldSysName { get; set; }
        public string OldQualifiedLocation { get; set; }
        public string Sysname { get; set; }
        public string QualifiedLocation { get; set; }
        public string Alias { get; set; }
        public string Manufacturer { get; set; }
        public string EquipmentName { get; set; }
        public string IPAddress { get; set; }
        public string SubnetMask { get; set; }

        public override string ToString()
        {
            return string.Format("{0}@{1}", Sysname, QualifiedLocation);
        }
    }

    public class SystemsCollection : List<Systems>
    {
    }
}
