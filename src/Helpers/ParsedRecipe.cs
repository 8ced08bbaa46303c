/*
 * Holds a parsed recipe: an optional title plus components whose name and three numbers may all be
 * null; Components starts empty.
 */
using System.Collections.Generic;

namespace ProjectDatabase.Helpers
{
    public class ParsedRecipe
    {
        public string? Title { get; set; }
        public List<ParsedComponent> Components { get; set; } = new();
    }

    public class ParsedComponent
    {
        public string? Component { get; set; }
        public double? Phr { get; set; }
        public double? Mass { get; set; }
        public double? Cost { get; set; }
    }
}
