/*
 * Plain settable data holder of type flags plus an element type, kept both as a Type and a name.
 */
using System;

namespace MetaDataModels
{
    public class AttrTypeDetails
    {
        public bool NotSupportedType { get; set; }
        public bool IsComplexObject { get; set; }
        public bool IsCollection { get; set; }
        /// <summary>
        /// Nothing here keeps ElementType and ElementTypeName in step; each is set separately.
        /// </summary>
        public Type ElementType { get; set; }
        public string ElementTypeName { get; set; }
    }
}
