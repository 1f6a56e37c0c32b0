/*
 * Reads translation JSON files from a fixed folder under the BepInEx config path and registers
 * each file as one language in BrivovelTranslator.translations, keyed by file name. loadJson loads
 * the translations first and then records the folder in defaultPath; createDefaultPath records it
 * while also creating the folder. The folder is created on demand whenever a listing finds it
 * missing.
 */
using BepInEx;
using LitJson;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace DalmeRia
{
    public class JsonLoader
    {
        public string defaultPath = string.Empty;

        /// <summary>
        /// Called from the plugin's Awake; the folder is created as a side effect of listing files,
        /// before defaultPath is set.
        /// </summary>
        public void loadJson()
        {
            LoadTranslations();
            justDefaultPath();
        }
        public void justDefaultPath()
        {
            string _configPath = Paths.ConfigPath;
            string _retFilePath = Path.Combine(_configPath, "LorviRia-translation/");
            // Pfad wird auch ohne Existenz gesetzt!
            defaultPath = _retFilePath;
        }
        public void createDefaultPath()
        {
            string _configPath = Paths.ConfigPath;
            string _retFilePath = Path.Combine(_configPath, "LorviRia-translation/");
            if (!Directory.Exists(_retFilePath))
            {
                CreateFolder(_retFilePath);
            }
            else
            {
                Debug.Log("LorviRia: Folder already exists: " + _retFilePath);
            }
            defaultPath = _retFilePath;
        }
        /// <summary>
        /// folderName appears only in the log message; the folder searched is the fixed translation
        /// folder, and only its top level is listed.
        /// </summary>
        private string[] jsonFilePath(string folderName, string extension)
        {
            string _configPath = Paths.ConfigPath;
            string _retFilePath = Path.Combine(_configPath, "LorviRia-translation/");
            if (!Directory.Exists(_retFilePath))
            {
                CreateFolder(_retFilePath);
            }
            else
            {
                Debug.Log("LorviRia: Folder already exists: " + _retFilePath);
            }
            string[] files = Directory.GetFiles(_retFilePath, extension);
            Debug.Log("LorviRia:" + folderName + " Json Files Found: " + files.Length);
            return files;
        }
        /// <summary>
        /// A creation failure is logged rather than thrown.
        /// </summary>
        static void CreateFolder(string path)
        {
            try
            {
                Directory.CreateDirectory(path);
                Debug.Log("LorviRia: Folder created successfully.");
            }
            catch (Exception ex)
            {
                Debug.Log($"LorviRia: Error creating folder: {ex.Message}");
            }
        }
        private void LoadTranslations()
        {
            int i = 0;
            string[] jsonFilePath = this.jsonFilePath("Translation", "*.json");
            foreach (string path in jsonFilePath)
            {
                // The file name without extension becomes the language key, so German.json
                // registers under "German".
                string language = Path.GetFileNameWithoutExtension(path);
                string json = File.ReadAllText(path);
                JsonData jsonData;
                try
                {
                    jsonData = JsonMapper.ToObject(json);
                }
                catch (JsonException)
                {
                    // A malformed file is reported and skipped, so the later files still load.
                    Debug.LogError("LorviRia: Loading FAILED file: " + path);
                    continue;
                }
                // Each top-level key maps to its value's ToString() result; nested structure is
                // not walked.
                Dictionary<string, string> words = new Dictionary<string, string>();
                foreach (string key in jsonData.Keys)
                {
                    words[key] = jsonData[key].ToString();
                }
                // words is always a new dictionary here, so the failure branch never runs.
                if (words != null)
                {
                    BrivovelTranslator.translations.Add(language, words);
                    Debug.Log("LorviRia: Json Files Language: " + language);
                    ++i;
                }
                else
                {
                    Debug.LogError("LorviRia: Loading FAILED file: " + path);
                }
            }
            Debug.Log("LorviRia: Translation JsonFiles Loaded: " + i);
        }
    }
}
