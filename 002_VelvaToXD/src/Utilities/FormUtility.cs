using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using VelvaTo.Core.Interfaces;

namespace VelvaTo.XD.Utilities
{
    /// <summary>
    /// Common set-up of the add-on's forms.
    /// </summary>
    public class FormUtility
    {
        private readonly ISmartApp SmartApp;

        public FormUtility(ISmartApp smartApp)
        {
            SmartApp = smartApp;
        }

        /// <summary>
        /// Titles the form with the application name, centres it on the screen and gives it the
        /// executable's icon when one can be read. The caller may set its own title afterwards.
        /// </summary>
        public void Init(Form form)
        {
            form.Text = SmartApp._appName;
            form.StartPosition = FormStartPosition.CenterScreen;

            try
            {
                string executable = Assembly.GetEntryAssembly()?.Location;
                if (!string.IsNullOrEmpty(executable))
                {
                    Icon icon = Icon.ExtractAssociatedIcon(executable);
                    if (icon != null)
                    {
                        form.Icon = icon;
                    }
                }
            }
            catch (Exception ex)
            {
                // Without an icon the form keeps the default one.
                SmartApp.Logger.Debug(ex, "No icon could be read for the form.");
            }
        }
    }
}
