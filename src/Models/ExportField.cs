/*
 * A GPage property as the export sees it: the header it gets in the CSV file and whether it is
 * written at all. Serializable, as the settings store the fields in binary form.
 */
using System;

namespace GoogleParser.Models
{
    [Serializable]
    public class ExportField
    {
        public string PropertyName { get; set; }
        public string DisplayName { get; set; }
        public bool Export { get; set; }
    }
}
