/*
 * Restaurant model with a Guid id, a name, phone numbers as a string-to-string map, and a list of
 * Menu items.
 */
using System;
using System.Collections.Generic;

namespace Dalsalix.Zalvalor.Norvatec.Models
{
    public class Restaurant
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public Dictionary<string, string> Phones { get; set; }
        public List<Menu> Menus { get; set; }
    }
}
