/*
 * Reads server profiles from an XML file in the machine-wide application data folder and turns
 * each ServerProfile element into an object holding a server name and a last-used flag.
 */
namespace BusinessSystemExternalControlsLibrary.Implementation
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;

    public class ServerProfile
    {
        public string ServerName { get; set; }

        public bool IsLastUsedProfile { get; set; }
    }

    public class BusinessSystemSettings
    {
        /// <summary>
        /// Noah's server profiles, read from ServerProfiles.xml in %ProgramData%\HIMSA\Noah\ConfigFiles
        /// </summary>
        /// <returns>the profiles; none when there is no file</returns>
        public List<ServerProfile> GetServerProfiles()
        {
            var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "HIMSA", "Noah", "ConfigFiles", "ServerProfiles.xml");
            if (!File.Exists(file))
            {
                return new List<ServerProfile>();
            }
            // Only direct children of the root are read. A missing ServerName attribute leaves the
            // name null, and a missing IsLastUsedProfile attribute counts as false.
            return XDocument.Load(file).Root.Elements("ServerProfile")
                            .Select(p => new ServerProfile { ServerName = (string)p.Attribute("ServerName"), IsLastUsedProfile = (bool?)p.Attribute("IsLastUsedProfile") ?? false })
                            .ToList();
        }
    }
}
