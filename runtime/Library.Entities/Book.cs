using System.Collections.Generic;
using Dalsalix.Zalvalor.GraphQL.Entity;

namespace Library.Entities
{
    /// <summary>
    /// Sample tenant entity: scalars, a list and a nested class.
    /// </summary>
    public class Book : EntityBase
    {
        public string Title { get; set; }
        public int Pages { get; set; }
        public List<string> Authors { get; set; }
        public Publisher Publisher { get; set; }
    }

    public class Publisher
    {
        public string Name { get; set; }
        public string City { get; set; }
    }
}
