namespace VelvaTo.Core.Models
{
    /// <summary>
    /// A condition on a property of a listed entity, e.g. DtAlt &gt; a date or Email == a text.
    /// </summary>
    public class EntityFilterCondition
    {
        /// <summary>
        /// Name of the entity's property.
        /// </summary>
        public string Property { get; set; }

        /// <summary>
        /// The comparison, e.g. "==" or "&gt;".
        /// </summary>
        public string Operator { get; set; }

        public object Value { get; set; }
    }
}
