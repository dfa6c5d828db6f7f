/*
 * Small model holding a Guid id, a user name and an integer age.
 */
using System;

namespace Dalsalix.Zalvalor.Norvatec.Models
{
    public class TestModel
    {
        public Guid Id { get; set; }
        public string UserName { get; set; }
        public int Age { get; set; }
    }
}
