using System.Drawing;

namespace FenbeRia
{
    /// <summary>
    /// The order matches ResourcesManager's folder and filter lists, which it indexes by value.
    /// </summary>
    public enum ResourceType
    {
        App,
        Pictures,
        Media,
        CommonFiles,
        History
    }

    public class ResourceItem
    {
        public string FullPath { get; set; }
        public string Name { get; set; }
        public Icon Icon { get; set; }
        public ResourceType Type { get; set; }
    }
}
