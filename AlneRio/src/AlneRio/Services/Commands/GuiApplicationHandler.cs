/*
 * Reads a configuration section's applicationName attribute and wraps it in a
 * GuiApplicationTarget; the section must be an XmlElement.
 */
namespace AlneRio.Services.Commands {
	using System.Configuration;
	using System.Xml;

	public class GuiApplicationHandler : IConfigurationSectionHandler {
		public object Create(object parent, object configContext, XmlNode section) {
			XmlElement guiApplicationElement = (XmlElement) section;
			
			string applicationName = guiApplicationElement.GetAttribute("applicationName");

			return new GuiApplicationTarget(applicationName);
		}
	}
}
