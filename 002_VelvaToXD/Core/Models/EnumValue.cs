namespace VelvaTo.Core.Models
{
    /// <summary>
    /// A value of an enum, with its name.
    /// </summary>
    public class EnumValue
    {
        public int Value { get; set; }

        public string Name { get; set; }
    }
}
