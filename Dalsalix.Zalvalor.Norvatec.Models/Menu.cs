/*
 * Simple model pairing a menu name with a Guid identifier.
 */
using System;

namespace Dalsalix.Zalvalor.Norvatec.Models
{
    public class Menu
    {
        public string Name { get; set; }
        public Guid Id { get; set; }
    }
}
