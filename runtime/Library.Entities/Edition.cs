using Dalsalix.Zalvalor.GraphQL.Entity;

namespace Library.Entities
{
    /// <summary>
    /// Sample tenant entity with an enum, which the metadata marks as not supported.
    /// </summary>
    public class Edition : EntityBase
    {
        public string BookId { get; set; }
        public EditionFormat Format { get; set; }
    }

    public enum EditionFormat
    {
        Print,
        Audio
    }
}
