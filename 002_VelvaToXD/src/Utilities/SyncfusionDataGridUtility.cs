using Syncfusion.WinForms.DataGrid;
using Syncfusion.WinForms.DataGrid.Enums;

namespace VelvaTo.XD.Utilities
{
  public class SyncfusionDataGridUtility
  {
    /// <summary>
    /// Sets the grid settings to the default MyXD settings.
    /// </summary>
    /// <param name="grid">The grid.</param>
    public static void SetDataGridSettings(SfDataGrid grid)
    {
      // Columns must be defined by the caller, because column and relation generation are both
      // turned off.
      grid.AutoGenerateColumns = false;
      grid.AllowSorting = true;
      grid.AllowFiltering = true;
      grid.AllowResizingColumns = true;
      grid.AutoGenerateRelations = false;
      grid.AutoSizeColumnsMode = AutoSizeColumnsMode.Fill;
      grid.TableControl.HorizontalScroll.Value = 1;
      grid.TableControl.HorizontalScrollBarVisible = true;
      grid.TableControl.VerticalScroll.Value = 1;
      grid.TableControl.VerticalScrollBarVisible = true;
    }

    /// <summary>
    /// Sets the grid settings to the default MyXD settings.
    /// </summary>
    /// <param name="grid">The grid.</param>
    public static void SetDataGridSettings(System.Windows.Forms.DataGridView grid)
    {
      // Same defaults for a plain DataGridView. Only column generation and Fill sizing apply here.
      grid.AutoGenerateColumns = false;
      grid.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
    }
  }
}
