/*
 * Keeps an in-memory map from bracketed section header lines to lists of entry lines. Load fills
 * the map by parsing the file named in the constructor, and Save writes it to any path. Section
 * keys keep their brackets, so HasSection, SetValue and ClearSection expect names like "[Name]".
 * SetValue creates the section if needed and adds a value only if it is not already there.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;

namespace AlneRio.Services.Reflector
{
    public class ReflectorConfigFile {
        private Hashtable sections;
        private string fileName;

        public ReflectorConfigFile(string fileName) {
            this.fileName = fileName;
            this.sections = new Hashtable();
        }

        /// <summary>
        /// Writes each header, then its entries, then a blank line, in Hashtable enumeration order
        /// rather than load order. The target file is overwritten.
        /// </summary>
        public void Save(string path) {
            using (StreamWriter sw = new StreamWriter(path, false)) {
                foreach (DictionaryEntry entry in sections) {
                    sw.WriteLine(entry.Key);
                    StringCollection entryValues = (StringCollection)entry.Value;
                    foreach (string entryValue in entryValues) {
                        sw.WriteLine(entryValue);
                    }
                    sw.WriteLine();
                }
                sw.Flush();
                sw.Close();
            }
        }

        /// <summary>
        /// Example: the lines "[A]", "x", "", "[B]" give A = {x} and B = {}, because blank lines
        /// are skipped. A section is stored when the next header or the end of the file is reached.
        /// A repeated header makes Hashtable.Add throw.
        /// </summary>
        public void Load() {
            sections.Clear();
            using (StreamReader sr = new StreamReader(fileName)) {
                string line = sr.ReadLine();
                string currentSectionName = null;
                StringCollection values = null;
                while (line != null) {
                    if (line.StartsWith("[") && line.EndsWith("]")) {
                        if (currentSectionName != null)
                            sections.Add(currentSectionName, values);
                        currentSectionName = line;
                        values = new StringCollection();
                    } else if (line.Length > 0){
                        values.Add(line);
                    }
                    line = sr.ReadLine();
                }
                if (currentSectionName != null)
                    sections.Add(currentSectionName, values);
                sr.Close();
            }
        }

        public bool HasSection(string sectionName) {
            return sections.ContainsKey(sectionName);
        }

        public void SetValue(string sectionName, string entryValue) {
            StringCollection values = null;
            if (!HasSection(sectionName)) {
                values = new StringCollection();
            } else {
                values = (StringCollection)sections[sectionName];
            }

            if (!values.Contains(entryValue))
                values.Add(entryValue);

            sections[sectionName] = values;
        }

        public void ClearSection(string sectionName) {
            if (HasSection(sectionName))
                sections.Remove(sectionName);
        }
    }
}
