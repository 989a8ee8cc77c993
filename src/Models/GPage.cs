/*
 * One business found on the map: what the search and details requests give, the search it came
 * from, and the e-mail address found on its website. Two pages are equal when their place ids
 * are, so a business that a later search finds again is not added to the table twice.
 */
namespace GoogleParser.Models
{
    public class GPage
    {
        public string Id { get; set; }
        public string Category { get; set; }
        public string Location { get; set; }
        public string BusinessName { get; set; }
        public string Address { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Zip { get; set; }
        public string Country { get; set; }
        public string Phone { get; set; }
        public string Website { get; set; }
        public string Mail { get; set; }
        public string Group { get; set; }
        public string MapLink { get; set; }
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public string[] Opening { get; set; }

        public override bool Equals(object obj) => obj is GPage page && page.Id == Id;

        public override int GetHashCode() => Id?.GetHashCode() ?? 0;
    }
}
