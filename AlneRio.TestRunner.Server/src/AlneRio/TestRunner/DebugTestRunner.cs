/*
 * Picks the debug runner by runtime version: DebugProjectTestRunner for any version starting with
 * v1., otherwise a ClientTestRunner with debugging on. That runner then parses the same section,
 * and its result is returned.
 */
using System;
using System.Configuration;
using System.Xml;
using AlneRio.Services;
using AlneRio.TestRunner;
using AlneRio.TestRunner.Client;
using AlneRio.TestRunner.Framework;
using System.Runtime.InteropServices;

namespace AlneRio.TestRunner {
	public class DebugTestRunner : IConfigurationSectionHandler {
		public object Create(object parent, object configContext, System.Xml.XmlNode section) {
			IConfigurationSectionHandler handler;
            string currentRuntimeVersion = RuntimeEnvironment.GetSystemVersion();
            if (currentRuntimeVersion.StartsWith("v1.")) {
                // v1.0.3705, v1.1.4322 or v1.0.50727
                handler = new DebugProjectTestRunner();
            }
            else {
                // v2.0.50727 or greater
				handler = new ClientTestRunner(true);
			}
			return handler.Create(parent, configContext, section);
		}
	}
}
