using System.Collections.Generic;

namespace AldaVio.ProjectFile.DAL
{
    /// <summary>
    /// A signal type with the colour and line type of its layers.
    /// </summary>
    public class ProjectSignalTypes
    {
        public string Type { get; set; }
        public string Color { get; set; }
        public string LineType { get; set; }
    }

    public class ProjectSignalTypesCollection : List<ProjectSignalTypes>
    {
    }
}
