using System.Collections.Generic;

namespace AldaVio.ProjectFile.DAL
{
    /// <summary>
    /// A drawing of the project; DrawingPath is relative to the project path.
    /// </summary>
    public class Drawings
    {
        public string DrawingPath { get; set; }
    }

    public class DrawingsCollection : List<Drawings>
    {
    }
}
