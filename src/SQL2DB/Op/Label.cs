/*
 * Marker with a tag fixed at construction and a Location that is assigned later.
 */
namespace SQL2DB.Op
{
    internal class Label
    {
        public string Tag { get; }
        public int Location { get; set; }
        public Label(string tag)
        {
            Tag = tag;
        }
    }
}
