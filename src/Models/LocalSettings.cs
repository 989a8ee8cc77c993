/*
 * What the licence allows in this run. The program is a demo until the licence check or the key
 * activation clears IsDemo; a demo fills at most 100 rows and cannot export.
 */
using System.Linq;

namespace GoogleParser.Models
{
    public class LocalSettings
    {
        public static LocalSettings Current { get; } = new LocalSettings();

        /// <summary>
        /// One exported field for each GPage property, named as the property; Opening is left out
        /// as it is an array.
        /// </summary>
        public static ExportField[] DefaultFields => typeof(GPage).GetProperties()
            .Where(p => p.PropertyType != typeof(string[]))
            .Select(p => new ExportField { PropertyName = p.Name, DisplayName = p.Name, Export = true })
            .ToArray();

        public bool IsDemo { get; set; } = true;

        public int MaxParseCount => IsDemo ? 100 : int.MaxValue;

        public bool ExportAvailable => !IsDemo;
    }
}
