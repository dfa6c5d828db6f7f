/*
 * Settable data holder pairing a name and type string with a collection flag.
 */
namespace MetaDataModels
{
    public class AttributeMeta
    {
        public string Name { get; set; }
        public string DataType { get; set; }
        /// <summary>
        /// Its own AttributeMetas can point onward, so the two types nest.
        /// </summary>
        public  EntityMeta ObjectTypeDetails { get; set; }
        public bool IsCollection { get; set; }
    }
}
