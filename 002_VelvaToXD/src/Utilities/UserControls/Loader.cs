/*
 * User control that animates a "Loading" label. Start hooks the timer handler and shows the
 * control on top. Each one-second tick then cycles 0 to 3 trailing dots, and Stop reverses these
 * steps.
 */
using System.Linq;
using System.Windows.Forms;

namespace VelvaTo.XD.Utilities.UserControls
{
  public partial class Loader : UserControl
  {
    const string myLabelBaseText = "Loading";

    public Loader()
    {
      InitializeComponent();
    }

    private void Timer1_Tick(object sender, System.EventArgs e)
    {
      timer1.Enabled = false;

      // Checking the amount of dots
      var get_amount_of_dots = string.Empty;
      // Counts every dot in the whole label, so the base text must contain none. "Loading" (0
      // dots) becomes "Loading .", then "Loading ..", "Loading ...", and then "Loading " with no
      // dots.
      switch (myLabel.Text.Count(c => c == '.'))
      {
        case 0: // No dots
          get_amount_of_dots = ".";
          break;

        case 1: // One dot
          get_amount_of_dots = "..";
          break;

        case 2: // Two dots
          get_amount_of_dots = "...";
          break;

        case 3: // Three dots
          get_amount_of_dots = "";
          break;
      }

      myLabel.Text = string.Format("{0} {1}", myLabelBaseText, get_amount_of_dots);

      timer1.Enabled = true;
    }

    public void Start()
    {
      // Start adds the handler each time it is called, so a Start without a matching Stop makes
      // each tick run the handler twice.
      timer1.Tick += Timer1_Tick;

      myLabel.Text = myLabelBaseText;

      timer1.Enabled = true;
      BringToFront();
      timer1.Start();
    }

    public void Stop()
    {
      timer1.Enabled = false;
      SendToBack();
      timer1.Stop();
      timer1.Tick -= Timer1_Tick;
    }
  }
}
