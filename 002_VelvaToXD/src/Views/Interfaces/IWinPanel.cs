namespace VelvaTo.XD.Views.Interfaces;

/// <summary>
/// Contract for a panel with an id, header text and order, plus loading and validation.
/// </summary>
public interface IWinPanel
{
    string Id         { get; set; }
    string HeaderText { get; set; }
    int    Order      { get; set; }

    void LoadPanel();

    bool PanelValid();
}
