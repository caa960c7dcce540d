namespace VelvaTo.Core.Models
{
    /// <summary>
    /// An entry of a combo box.
    /// </summary>
    public class ComboboxItem
    {
        public int Value { get; set; }

        public string Text { get; set; }
    }
}
