using System;
using System.Windows.Forms;

namespace VelvaTo.XD.CustomAttributes
{
  /// <summary>
  /// Data Grid View Content Alignment Attribute.
  /// </summary>
  /// <seealso cref="System.Attribute" />
  [AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = false)]
  public class DataGridViewContentAlignmentAttribute : Attribute
  {
    /// <summary>
    /// Gets the data grid view content alignment.
    /// </summary>
    /// <value>
    /// The data grid view content alignment.
    /// </value>
    public DataGridViewContentAlignment DataGridViewContentAlignment
    {
      get;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="DataGridViewContentAlignmentAttribute"/> class.
    /// </summary>
    /// <param name="dataGridViewContentAlignment">The data grid view content alignment.</param>
    public DataGridViewContentAlignmentAttribute(DataGridViewContentAlignment dataGridViewContentAlignment)
    {
      // Get-only, so the alignment is fixed once applied. Allowed once per property and not
      // inherited by overrides.
      DataGridViewContentAlignment = dataGridViewContentAlignment;
    }
  }
}
