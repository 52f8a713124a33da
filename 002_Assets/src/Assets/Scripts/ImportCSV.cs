/*
 * Imports and exports scent formulas through a file dialog. On import, the dialog callback reads
 * the chosen file and picks a parser by extension: the line-based .odor format, a one-line .csv,
 * or .csvi with extra rate and burst lines, with JSON for any other extension. The parser fills
 * _importedFormula, which is handed to SavedDataManager to store and save, and UIManager then adds
 * the scent. On export, OnExportBtnClicked first serializes the formula into jsonDataForExport,
 * and the save callback later converts that JSON into the chosen format, so the button must run
 * before the callback.
 */
using UnityEngine;
using System.IO;
using System.Collections.Generic;
using SELDEREX.Data;
using Newtonsoft.Json;
using SimpleFileBrowser;

public class ImportCSV : MonoBehaviour
{

    /// <summary>
    /// Result of the latest import: a fresh SavedFormula is made for each chosen file and then
    /// filled by one loader or replaced by JSON.
    /// </summary>
    public SavedFormula _importedFormula;

    /// <summary>
    /// Holds the JSON of the formula being exported until the save dialog returns and
    /// OnSuccessExport converts it.
    /// </summary>
    public string jsonDataForExport;

    string csvFileType;
    private void Start()
    {
        csvFileType = NativeFilePicker.ConvertExtensionToFileType("csvi");
        // Every permission outcome falls through without action; the result is only logged.
        NativeFilePicker.Permission permission = NativeFilePicker.CheckPermission(false);
        switch (permission)
        {
            case NativeFilePicker.Permission.Granted:
                break;
            case NativeFilePicker.Permission.ShouldAsk:
                break;
            case NativeFilePicker.Permission.Denied:
                break;
        }
        Debug.Log("Permission result: " + permission);
    }
    private void Update()
    {
    }
    // call this when pressing UI
    public void OnImportBtnClicked()
    {

        /**
         * Pop-up a file Picker
         * Select File
         * Call OnSuccessImport()
         * 
         **/
        Debug.Log("Wants to import");

        string[] exts = { ".odor" };

        // Passing true also offers an all-files filter, so .csv, .csvi and JSON files can still be
        // picked besides .odor.
        FileBrowser.SetFilters(true, exts);
        FileBrowser.ShowLoadDialog(OnSuccessImport, OnCancelImport, FileBrowser.PickMode.Files, false, null, null, "Load", "Select");
    }

    /// <summary>
    /// Returns the text after the last dot, without the dot and with case kept, e.g. "a.b.odor"
    /// gives "odor"; a name with no dot comes back whole. The callers compare case-sensitively, so
    /// "X.ODOR" goes to the JSON branch.
    /// </summary>
    public string GetExension(string file)
    {
        var fileParts = file.Split('.');
        string ext = fileParts[fileParts.Length-1];
        return ext;
    }

    void OnSuccessImport(string[] results)
    {
        // Prefers FileBrowser.Result when set; only the first path is used because multi-selection
        // is off.
        string file = (SimpleFileBrowser.FileBrowser.Result == null) ? results[0] : SimpleFileBrowser.FileBrowser.Result[0];
        if (file == null)
        {
            Debug.Log("Import File: NO valid File Path");
            return;
        }
        
        _importedFormula = new SavedFormula();
        Debug.Log("Import Success");

        var ext = GetExension(file);

        // Read up front for the csv, csvi and JSON branches; the .odor branch reads the file again
        // as lines.
        var fileText = SimpleFileBrowser.FileBrowserHelpers.ReadTextFromFile(file);

        OdorAsset data = new OdorAsset();
        if (ext == "odor")
        {
            string[] lines = File.ReadAllLines(file);
            ParseFileContent(lines, data);
            LoadOdorAsset(data); 
        }
        else if (ext == "csv")
        {
            // A failed CSV parse returns before anything is saved or added to the UI.
            if (!LoadCSV(fileText)) return;
        }
        else if (ext == "csvi")
        {
            LoadCSVi(fileText);
        }
        else
        {
            // Any other extension is treated as a serialized SavedFormula and replaces the fresh
            // instance.
            _importedFormula = JsonConvert.DeserializeObject<SavedFormula>(fileText);
        }
        
        // The library entry is added first, then persisted, then shown in the UI.
        Singleton<SavedDataManager>.Instance.SaveScentToUserLibrary(_importedFormula);
        Singleton<SavedDataManager>.Instance.SaveJsonData();
        Singleton<UIManager>.Instance.AddNewUserScent();
        return;
    }
    void OnCancelImport()
    {
        Debug.Log("Import Canceled");
    }

    /// <summary>
    /// Copies name and cartridge and appends each FormulaData to the formula's existing list;
    /// always returns true.
    /// </summary>
    bool LoadOdorAsset(OdorAsset Asset)
    {
        _importedFormula.name = Asset.odorName;
        _importedFormula.cartridgeName = Asset.cartridgeName;
        for (int i = 0; i < Asset.formulasData.Count; i++)
        {
            _importedFormula.formulaDataList.Add(Asset.formulasData[i]);
        }
        return true;
    }

    void ParseFileContent(string[] lines, OdorAsset data)
    {
        data.cartridgeName = lines[0]; // Assuming first line is cartridge name
        data.mixCount = (uint)int.Parse(lines[1]); // Parsing the mix count
        data.odorName = lines[2]; // Assuming third line is odor name
        data.formulasData = new List<FormulaData>();

        //Odors start at 3
        var parts = lines[3].Split(new string[] { "," }, System.StringSplitOptions.RemoveEmptyEntries);
        // With mixCount 2, "rose, 5, sweet, lime, 3, fresh, " splits into 7 parts (the trailing "
        // " is kept), and 7 ≥ 6 means notes are present; "rose, 5, lime, 3, " gives 5 parts, so
        // there are none.
        bool withNotes = parts.Length >= data.mixCount * 3; //Exports write "odor, intensity, notes, "; older ones wrote no notes
        bool notesNext = false;
        string odor = string.Empty;
        int intensity = 0;
        // The name and the number may come in either order. Once both are set, an entry is added,
        // and with notes the next part becomes its note even if numeric: "rose","5" adds rose/5,
        // then "sweet" is its note.
        foreach (var part in parts)
        {
            var newPart = part.Trim();
            if (notesNext)
            {
                // The last entry is read, changed and stored back by index, so the change holds
                // even if FormulaData is a value type.
                var noted = data.formulasData[data.formulasData.Count - 1];
                noted.notes = newPart;
                data.formulasData[data.formulasData.Count - 1] = noted;
                notesNext = false;
            }
            else if (!IsNumeric(newPart))
            {
                odor = newPart;
            }
            else
            {
                intensity = int.Parse(newPart);
            }

            // An intensity of 0 or below never completes an entry, so the pending name waits for
            // the next number.
            if (!string.IsNullOrEmpty(odor) && intensity > 0)
            {
                var formula = new FormulaData()
                {
                    odor = odor,
                    intensity = intensity
                };
                data.formulasData.Add(formula);
                notesNext = withNotes;
                odor = string.Empty;
                intensity = 0;
            }
        }
    }

    /// <summary>
    /// True for anything int.TryParse accepts, such as "-3".
    /// </summary>
    public bool IsNumeric(string value)
    {
        int temp;
        return (int.TryParse(value, out temp));
    }

    /// <summary>
    /// Reads "Mix, rose, 5, lime, 3" as the name "Mix" with the pairs rose/5 and lime/3; an odd
    /// leftover odor makes the counts differ, and nothing is added.
    /// </summary>
    bool LoadCSV(string csvData)
    {
        List<string> parts = new List<string>(csvData.Split(','));

        _importedFormula.name = parts[0];
        parts.RemoveAt(0);

        List<string> odors = new List<string>();
        List<string> stength = new List<string>();


        for (int i = 0; i < parts.Count; i += 2)
        {
            odors.Add(parts[i].Trim(' ')); 
            if (i + 1 < parts.Count) stength.Add(parts[i + 1].Trim(' '));
        }

        if (odors.Count != stength.Count)
        {
            return false;
        }

        for (var i = 0; i < odors.Count; i++)
        {
            FormulaData temp = new FormulaData();
            temp.odor = odors[i];
            // int.Parse throws on a non-numeric strength.
            temp.intensity = int.Parse(stength[i]);
            temp.notes = "";
            _importedFormula.formulaDataList.Add(temp);
        }

        return true;
    }

    bool LoadCSVi(string csvData)
    {
        List<string> lines = new List<string>(csvData.Split('\n'));
        List<string> parts = new List<string>(lines[0].Split(','));

        _importedFormula.name = parts[0];
        parts.RemoveAt(0);

        List<string> odors = new List<string>();
        List<string> stength = new List<string>();
        List<string> notes = new List<string>();


        for (int i = 0; i + 1 < parts.Count; i += 3)
        {
            odors.Add(parts[i].Trim(' '));
            stength.Add(parts[i + 1].Trim(' '));
            // Notes are not trimmed, so the space after each ", " separator stays in them.
            notes.Add(i + 2 < parts.Count ? parts[i + 2] : string.Empty);
        }

        if (odors.Count != stength.Count)
        {
            return false;
        }

        for (var i = 0; i < odors.Count; i++)
        {
            FormulaData temp = new FormulaData();
            temp.odor = odors[i];
            temp.intensity = int.Parse(stength[i]);
            temp.notes = notes[i];
            _importedFormula.formulaDataList.Add(temp);
        }

        // float.Parse follows the current culture's decimal separator.
        if (lines.Count > 1) _importedFormula.SendRateInternal = float.Parse(lines[1]);
        if (lines.Count > 2) _importedFormula.BurstCountInternal = float.Parse(lines[2]);
        
        return true;
    }


    // call this for UI
    public void OnExportBtnClicked(SavedFormula _formula)
    {
        /**
         * Save Scent To Device
         * pop-up a save dialog
         * Call OnSuccessExport()
         **/

        jsonDataForExport = JsonUtility.ToJson(_formula,false);

        if (jsonDataForExport == null)
        {
            Debug.Log("JSON Data Failed to Load from _formula, export failed");
            return;
        }

        Debug.Log("Wants to export");

        string[] exts = { ".odor" };

        FileBrowser.SetFilters(true, exts);
        // The suggested file name is the formula name with ".odor" appended.
        FileBrowser.ShowSaveDialog(OnSuccessExport, OnCancelExport, FileBrowser.PickMode.Files, false, "C:\\", _formula.name + ".odor", "Save As", "Save");
    }

    void OnSuccessExport(string[] results)
    {
        string file = (SimpleFileBrowser.FileBrowser.Result == null) ? results[0] : SimpleFileBrowser.FileBrowser.Result[0];
        if (file == null)
        {
            Debug.Log("Attempted To Export with null path.");
            return;
        }

        var ext = GetExension(file);
        // Extensions other than these three write nothing.
        if(ext == "odor")
        {
            var odorAsset = JSONtoOdorAsset(jsonDataForExport);
            WriteOdorToFile(file, odorAsset);
        }
        else if(ext == "csv")
        {
            SimpleFileBrowser.FileBrowserHelpers.WriteTextToFile(file, JSONtoCSV(jsonDataForExport));
        }
        else if (ext == "csvi") ///Another CSV version that has to hold rate/burst
        {
            SimpleFileBrowser.FileBrowserHelpers.WriteTextToFile(file, JSONtoCSVi(jsonDataForExport));
        }
    }

    void OnCancelExport()
    {

    }

    /// <summary>
    /// Writes three header lines, then every entry as "odor, intensity, notes, " on one line, which
    /// matches the noted layout ParseFileContent reads.
    /// </summary>
    void WriteOdorToFile(string filePath, OdorAsset odorAsset)
    {
        using (StreamWriter writer = new StreamWriter(filePath))
        {
            // Writing the cartridge name, mix count, and odor name
            writer.WriteLine(odorAsset.cartridgeName);
            writer.WriteLine(odorAsset.mixCount);
            writer.WriteLine(odorAsset.odorName);

            // Iterating and writing the formulas data
            foreach (FormulaData formula in odorAsset.formulasData)
            {
                writer.Write($"{formula.odor}, {formula.intensity}, {formula.notes}, ");
            }
        }
    }

    public OdorAsset JSONtoOdorAsset(string JSONData)
    {
        SavedFormula parsedFormula = JsonConvert.DeserializeObject<SavedFormula>(JSONData);
        OdorAsset odorAsset = new OdorAsset()
        {
            //uses the device's scent pack name if available, otherwise "Default"
            cartridgeName = DeviceStatus.instance != null ?
            DeviceStatus.instance.scentPackName.Length > 0 ? DeviceStatus.instance.scentPackName : "Default" : "Default",
            mixCount = (uint)parsedFormula.formulaDataList.Count,
            odorName = parsedFormula.name,
            formulasData = parsedFormula.formulaDataList
        };

        return odorAsset;
    }

    public string JSONtoCSV(string JSONData)
    {
        SavedFormula parsedFormula = JsonConvert.DeserializeObject<SavedFormula>(JSONData);
        string retStr = parsedFormula.name;
        foreach (var data in parsedFormula.formulaDataList)
        {
            var formula = data;
            // Builds "Mix, rose, 5, lime, 3", the layout LoadCSV reads back.
            retStr = $"{retStr}, {formula.odor}, {formula.intensity.ToString()}";

        }
        return retStr;
    }
    public string JSONtoCSVi(string JSONData)
    {
        SavedFormula parsedFormula = JsonConvert.DeserializeObject<SavedFormula>(JSONData);
        string retStr = parsedFormula.name;
        foreach (var data in parsedFormula.formulaDataList)
        {
            var formula = data;
            retStr = retStr + ", " + formula.odor + ", " + formula.intensity.ToString() + ", " + formula.notes;

        }
        // Rate and burst go on their own lines, the lines LoadCSVi reads as 1 and 2.
        retStr = retStr + "\n" + parsedFormula.SendRateInternal.ToString();
        retStr = retStr + "\n" + parsedFormula.BurstCountInternal.ToString();
        return retStr;
    }
}
