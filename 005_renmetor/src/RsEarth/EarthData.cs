namespace RsEarth
{
    /// <summary>
    /// The latitude/longitude box (degrees, WGS84) to download terrain and buildings for.
    /// </summary>
    public class EarthData
    {
        public double North { get; set; }
        public double South { get; set; }
        public double East { get; set; }
        public double West { get; set; }
        public bool IsValid { get; set; }
    }
}
