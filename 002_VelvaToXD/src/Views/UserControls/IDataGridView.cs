using System.Windows.Forms;

namespace VelvaTo.XD.Views.UserControls;

/// <summary>
/// Exposes a read-only WinForms DataGridView that implementing controls provide.
/// </summary>
public interface IDataGridView
{
    DataGridView DataGridView { get; }
}
