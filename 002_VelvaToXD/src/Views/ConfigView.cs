/*
 * Windows form where a user enters the Sage product, company database name, machine ID and license
 * file path. It verifies them through ConfigController and saves them only when verification
 * returns OK. Construction fills the fields from the SmartApp's stored values and otherwise keeps
 * designer defaults. A successful save sets DialogResult to OK, which closes the form when it is
 * shown modally; a failure leaves it open. The browse button accepts only existing files ending in
 * .lic.
 */
using XDPeople.Utils;
using VelvaTo.Core.Localization;
using VelvaTo.XD.Controllers;
using VelvaTo.XD.Interfaces;
using VelvaTo.XD.Utilities;
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using static VelvaTo.XD.SmartApp;

namespace VelvaTo.XD.Views
{
    using Global = VelvaTo.Core.Localization.Global;
    public partial class ConfigView : Form
    {
        ISmartApp SmartApp;
        /// <summary>
        /// Appends Constant.LicFile to the designer's default folder "c:\XDSoftware\cfg\" to form
        /// the default license path; the SmartApp constructor runs this first and may then override
        /// it.
        /// </summary>
        public ConfigView()
        {
            InitializeComponent();
            ButtonVerify.Text = Global.InfoVerify;
            TbPathToLicense.Text += Constant.LicFile;
        }
        public ConfigView(ISmartApp smartApp) : this()
        {
            this.SmartApp = smartApp;
            // Init this form
            new FormUtility(SmartApp).Init(this);
            this.Text = this.SmartApp._appName + " - " + Global.InfoConfig + " API";
            // The combo is bound to the SageProduct enum values, so SelectedItem must be an enum
            // value for the stored product to appear selected.
            ComboBoxSageProduct.DataSource = Enum.GetValues(typeof(SageProduct));
            ComboBoxSageProduct.SelectedItem = SmartApp._sageProduct;

            // Empty stored values keep the designer defaults, "xd" for the company ID and the
            // default license path, while the machine ID is copied even when empty.
            if (!string.IsNullOrEmpty(SmartApp._sageCompanyID))
                TextBoxSageCompanyID.Text = SmartApp._sageCompanyID;

            tbMachineID.Text = SmartApp._machineID;
            if (!string.IsNullOrEmpty(SmartApp._pathToLicense))
                TbPathToLicense.Text = SmartApp._pathToLicense;
        }
        private void ButtonVerify_Click(object sender, EventArgs e)
        {
            SageProduct sageProduct;
            var sageCompanyID = TextBoxSageCompanyID.Text;
            var machineID = tbMachineID.Text;
            var pathToLicense = TbPathToLicense.Text;
            // If parsing fails, sageProduct stays at default(SageProduct), which is 0 and not the
            // declared member XDGC = 4.
            Enum.TryParse(ComboBoxSageProduct.SelectedValue.ToString(), out sageProduct);


            // Verification and saving each build their own ConfigController on the same SmartApp.
            Core.Utilities.SmartResponse result = new ConfigController(SmartApp).Verify(sageProduct, sageCompanyID, pathToLicense, machineID);

            if (result.Status == System.Net.HttpStatusCode.OK)
            {
                new ConfigController(SmartApp).SetLocalConfig(sageProduct, sageCompanyID, pathToLicense, machineID);
                // First throws InvalidOperationException when no license setting matches the app
                // name; message boxes appear only when the matching setting's EXE flag is true.
                if (LicenseUtility.LicenseSettings.First(x => x.AppName == SmartApp._appName).EXE)
                    MessageBox.Show(Global.InfoConfigSaveWithSucess, SmartApp._appName);
                DialogResult = DialogResult.OK;
            }
            else
            {
                if (LicenseUtility.LicenseSettings.First(x => x.AppName == SmartApp._appName).EXE)
                    MessageBox.Show($"{Global.ErrorConfigInvalid}. Messsage: {result.Data}", SmartApp._appName);
            }
        }

        private void BPathToLicense_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Title = Global.InfoSelectLicenseFile;
                ofd.Filter = Global.InfoSelectLicenseFileExts;
                ofd.CheckFileExists = true;
                ofd.CheckPathExists = true;
                ofd.Multiselect = false;

                // The dialog opens in the default configuration folder only when that folder
                // exists; otherwise the dialog chooses its own starting folder.
                string initialPath = "C:\\XDSoftware\\cfg";
                if (Directory.Exists(initialPath))
                {
                    ofd.InitialDirectory = initialPath;
                }
                if (ofd.ShowDialog() == DialogResult.OK)
                {
                    // The extension check ignores case, so a file such as LICENSE.LIC passes.
                    // Error captions fall back to Global.Error when the form was built without a
                    // SmartApp.
                    string selectedFile = ofd.FileName;
                    // Check if the selected file has the .lic extension
                    if (!selectedFile.EndsWith(".lic", StringComparison.OrdinalIgnoreCase))
                    {
                        // Show an error message if the file doesn't have the correct extension
                        MessageBox.Show(Global.InfoNotValidLicFile, this.SmartApp?._appName ?? Global.Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return; // Exit the function if it's not a .lic file
                    }
                    if (!File.Exists(selectedFile))
                    {
                        // Show an error message if the file doesn't exist
                        MessageBox.Show(Global.InfoTheSelectedLicenseFileDoesNotExists, this.SmartApp?._appName ?? Global.Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return; // Exit the function if the file doesn't exist
                    }
                    TbPathToLicense.Text = selectedFile;
                }
            }
        }
    }

}
