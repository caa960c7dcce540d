namespace VelvaTo.Core.Models
{
    /// <summary>
    /// A select statement to run.
    /// </summary>
    public class QueryModel
    {
        public string Query { get; set; }
    }
}
