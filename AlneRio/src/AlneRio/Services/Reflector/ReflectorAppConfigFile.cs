/*
 * Loads an XML config document once from a reader and answers whether a given version string
 * appears among its startup supportedRuntime version attributes.
 */
using System.Xml;
using System.IO;

namespace AlneRio.Services.Reflector {
    public class ReflectorAppConfigFile {
        private XmlDocument doc;

        public ReflectorAppConfigFile(TextReader reader) {
            doc = new XmlDocument();
            // With no resolver set, loading does not fetch external DTDs or entities that the
            // document refers to.
            doc.XmlResolver = null;
            doc.Load(reader);
        }

        public bool IsSupportedRuntime(string version) {            
            
            // The match is exact, case-sensitive string equality, and a document with no such
            // entries gives false.
            XmlNodeList nodes = doc.SelectNodes("/configuration/startup/supportedRuntime/@version");
            foreach (XmlAttribute node in nodes) {
                if (node.Value == version) {
                    return true;
                }
            }
            return false;
        }
    }
}
