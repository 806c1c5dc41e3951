using System.Collections.Generic;

namespace AldaVio.ProjectFile.DAL
{
    /// <summary>
    /// A location rename: OldQualifiedLocation becomes QualifiedLocation.
    /// </summary>
    public class Locations
    {
        public string OldQualifiedLocation { get; set; }
        public string QualifiedLocation { get; set; }
    }

    public class LocationsCollection : List<Locations>
    {
    }
}
