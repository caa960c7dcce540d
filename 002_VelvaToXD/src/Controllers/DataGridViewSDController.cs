/*
 * Saves and restores DataGridView layout settings as indented JSON in a text file. By default the
 * file is "dataGridViewSD.txt" in the executing assembly's folder. Save serializes a
 * DataGridViewSettings object, and Load reads the file back and hands the text to
 * SetDataGridViewSDSettings. That method applies each stored entry to the grid in the supplied
 * list with the same Name. When the file does not exist, Load applies each grid's own default
 * configuration instead. All three methods catch exceptions and return a (success, message) tuple
 * rather than throwing.
 */
using Newtonsoft.Json;
using VelvaTo.XD.Models;
using VelvaTo.XD.Views.Component;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace VelvaTo.XD.Controllers
{
  public class DataGridViewSDController
  {
    /// <summary>
    /// Used when a caller passes an empty settings location, so Save and Load agree on the same
    /// file when called with defaults.
    /// </summary>
    private static string DefaultFolder { get; set; } = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    private const string _defaultFileName = "dataGridViewSD";
    private const string _fileNameExtension = "txt";
    private const string _fileNameLog = "dataGridViewSDLog";

    /// <summary>
    /// Saves the data grid view sd settings.
    /// </summary>
    /// <param name="dataGridViewSettings">The data grid view settings.</param>
    /// <param name="settingsFileLocation">The settings file location.</param>
    /// <param name="settingsFileName">Name of the settings file.</param>
    /// <returns></returns>
    public static Tuple<bool, string> SaveDataGridViewSDSettings(DataGridViewSettings dataGridViewSettings, string settingsFileLocation = "", string settingsFileName = _defaultFileName)
    {
      bool IsValid = true;
      string exceptionMessage = string.Empty;

      try
      {
        // Both null and empty map to DefaultFolder. The file name becomes name + ".txt", for
        // example "dataGridViewSD.txt".
        if (string.IsNullOrEmpty(settingsFileLocation))
        {
          settingsFileLocation = DefaultFolder;
        }

        var dataGridViewSDSerialized = JsonConvert.SerializeObject(dataGridViewSettings, Formatting.Indented);
        var employeeId = dataGridViewSettings.WorkstationID;

        string fileToSave = Path.Combine(settingsFileLocation, settingsFileName + "." + _fileNameExtension);

        // Creates the folder, including missing parents, so saving into a new path works.
        // StreamWriter then overwrites any existing file.
        if (!Directory.Exists(settingsFileLocation))
        {
          Directory.CreateDirectory(settingsFileLocation);
        }

        using (StreamWriter streamWriter = new StreamWriter(fileToSave))
        {
          streamWriter.Write(dataGridViewSDSerialized);
        }
      }
      catch (Exception ex)
      {
        // The message combines the exception message, the inner message and the stack trace. The
        // tuple returns (false, message).
        exceptionMessage = $"SaveDataGridViewSDSettings Message: {ex.Message}. InnerException: {(ex.InnerException != null ? ex.InnerException.Message : string.Empty)}. StackTrace: {ex.StackTrace}.";

        IsValid = false;
      }

      return Tuple.Create(IsValid, exceptionMessage);
    }

    /// <summary>
    /// Loads the data grid view sd settings.
    /// </summary>
    /// <param name="workstationID">The employee identifier.</param>
    /// <param name="dataGridViewSDs">The data grid view sd.</param>
    /// <param name="settingsFileLocation">The settings file location.</param>
    /// <param name="settingsFileName">Name of the settings file.</param>
    /// <returns></returns>
    public static Tuple<bool, string> LoadDataGridViewSDSettings(short workstationID, List<DataGridView> dataGridViewSDs, string settingsFileLocation = "", string settingsFileName = _defaultFileName)
    {
      bool IsValid = true;
      string exceptionMessage = string.Empty;

      try
      {
        if (string.IsNullOrEmpty(settingsFileLocation))
        {
          settingsFileLocation = DefaultFolder;
        }

        string fileToSave = Path.Combine(settingsFileLocation, settingsFileName + "." + _fileNameExtension);

        // Reading the whole file and delegating keeps one JSON-apply path shared by Load and any
        // caller that already holds the JSON text.
        if (File.Exists(fileToSave))
        {
          var setDataGridViewSDSettings = SetDataGridViewSDSettings(dataGridViewSDs, File.ReadAllText(fileToSave));
          IsValid = setDataGridViewSDSettings.Item1;
          exceptionMessage = setDataGridViewSDSettings.Item2;
        }
        else
        {
          // The grids are matched by Name within the same list, so for duplicate names the first
          // grid with that name receives each default. Grids whose
          // DefaultDataGridViewConfiguration is null are left unchanged. A null list skips this
          // step.
          dataGridViewSDs?.ForEach(fe =>
          {
            var dataGridViewSD = dataGridViewSDs.FirstOrDefault(fod => fod.Name == fe.Name);

            if (dataGridViewSD != null)
            {
              if (fe.DefaultDataGridViewConfiguration != null)
              {
                dataGridViewSD.SetDataGridViewSettings(fe.DefaultDataGridViewConfiguration, true);
              }
            }
          });

          // The defaults have been applied at this point, yet the result is still (false, "File
          // not found: ..."), so callers can tell a first run from a loaded layout.
          exceptionMessage = $"File not found: {fileToSave}";

          IsValid = false;
        }
      }
      catch (Exception ex)
      {
        exceptionMessage = $"LoadDataGridViewSDSettings Message: {ex.Message}. InnerException: {(ex.InnerException != null ? ex.InnerException.Message : string.Empty)}. StackTrace: {ex.StackTrace}.";

        IsValid = false;
      }

      return Tuple.Create(IsValid, exceptionMessage);
    }

    /// <summary>
    /// Sets the data grid view sd settings.
    /// </summary>
    /// <param name="dataGridViewSDs">The data grid view sd.</param>
    /// <param name="dataGridViewSettingsJSON">The data grid view settings json.</param>
    /// <returns></returns>
    public static Tuple<bool, string> SetDataGridViewSDSettings(List<DataGridView> dataGridViewSDs, string dataGridViewSettingsJSON)
    {
      bool IsValid = true;
      string exceptionMessage = string.Empty;

      try
      {
        var dataGridViewSettings = JsonConvert.DeserializeObject<DataGridViewSettings>(dataGridViewSettingsJSON);

        // If the JSON deserializes to null, nothing is applied and the result stays (true, "").
        // Entries whose Name matches no grid are ignored.
        dataGridViewSettings?.DataGridViewSettingsLists.ForEach(fe =>
        {
          var dataGridViewSD = dataGridViewSDs.FirstOrDefault(fod => fod.Name == fe.Name);

          if (dataGridViewSD != null)
          {
            // The second argument is false here, while the default-layout path in Load passes
            // true.
            dataGridViewSD.SetDataGridViewSettings(fe.DataGridViewConfiguration, false);
          }
        });
      }
      catch (Exception ex)
      {
        exceptionMessage = $"SetDataGridViewSDSettings Message: {ex.Message}. InnerException: {(ex.InnerException != null ? ex.InnerException.Message : string.Empty)}. StackTrace: {ex.StackTrace}.";

        IsValid = false;
      }

      return Tuple.Create(IsValid, exceptionMessage);
    }
  }
}
