// Stand-in for Noah 4's Himsa.Noah.BusinessAPI. Noah's database is one XML file, NoahStandIn.xml, in
// %ProgramData%\HIMSA\Noah or in the folder that NOAH_STANDIN_DATA names, shared by every process that uses it:
// <Noah LanguageID="1033" CurrentUserRole="Administrator">
//   <Module ModuleID="2" Name="Fitting" ModuleVersionNumber="1.2.3.4" ManufacturerCode="1" />
//   <Scope Name="UseInternetUpdate_Email"><Property Name="Email" Value="admin@example.com" /></Scope>
// </Noah>
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using NoahSystemCS_SharedLib;

namespace Himsa.Noah.BusinessAPI
{
    public enum NoahAppType
    {
        BatchMaker
    }

    public class Manufacturer
    {
        public short Code { get; set; }
    }

    public class Module
    {
        public int ModuleID { get; set; }

        public string Name { get; set; }

        public string ModuleVersionNumber { get; set; }

        public Manufacturer Manufacturer { get; set; }
    }

    public class NoahProperties
    {
        public FileVersionInfo ClientVersion { get; set; }
    }

    public class BusinessAPI : IDisposable
    {
        private static string StoreFile
        {
            get
            {
                var folder = Environment.GetEnvironmentVariable("NOAH_STANDIN_DATA")
                             ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "HIMSA", "Noah");
                return Path.Combine(folder, "NoahStandIn.xml");
            }
        }

        private static XElement Load()
        {
            return File.Exists(StoreFile) ? XElement.Load(StoreFile) : new XElement("Noah");
        }

        private static void Save(XElement store)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StoreFile));
            store.Save(StoreFile);
        }

        public static NoahProperties GetNoahProperties()
        {
            return new NoahProperties { ClientVersion = FileVersionInfo.GetVersionInfo(typeof(BusinessAPI).Assembly.Location) };
        }

        public void Initialize(object owner, NoahAppType appType)
        {
        }

        public int LanguageID
        {
            get { return (int?)Load().Attribute("LanguageID") ?? 0; }
        }

        internal string CurrentUserRole
        {
            get { return (string)Load().Attribute("CurrentUserRole"); }
        }

        public List<Module> Modules
        {
            get
            {
                return Load().Elements("Module").Select(m => new Module
                                                             {
                                                                 ModuleID = (int)m.Attribute("ModuleID"),
                                                                 Name = (string)m.Attribute("Name"),
                                                                 ModuleVersionNumber = (string)m.Attribute("ModuleVersionNumber"),
                                                                 Manufacturer = new Manufacturer { Code = (short)(int)m.Attribute("ManufacturerCode") }
                                                             }).ToList();
            }
        }

        /// <summary>
        /// Noah's configuration database: data is a Noah4SystemCommand; the Get commands replace it by their answer
        /// </summary>
        public void HandleNoahDataWrapper(ref object data)
        {
            var command = (Noah4SystemCommand)data;
            var item = command.Data as Noah4ConfigurationDataByPropertyValue;
            var store = Load();
            var scope = item == null ? null : store.Elements("Scope").FirstOrDefault(s => (string)s.Attribute("Name") == item.Scope);
            switch (command.Command)
            {
                case Noah4SystemCommandEnum.SetConfigByScopeData:
                case Noah4SystemCommandEnum.SetConfigByScopeAndPropertyData:
                    if (scope == null)
                    {
                        scope = new XElement("Scope", new XAttribute("Name", item.Scope));
                        store.Add(scope);
                    }
                    if (command.Command == Noah4SystemCommandEnum.SetConfigByScopeAndPropertyData)
                    {
                        var property = scope.Elements("Property").FirstOrDefault(p => (string)p.Attribute("Name") == item.Property);
                        if (property == null)
                        {
                            property = new XElement("Property", new XAttribute("Name", item.Property));
                            scope.Add(property);
                        }
                        property.SetAttributeValue("Value", item.Value);
                    }
                    Save(store);
                    break;
                case Noah4SystemCommandEnum.GetProperty:
                    data = scope == null
                               ? null
                               : scope.Elements("Property").Select(p => new Noah4ConfigurationDataByPropertyValue
                                                                        {
                                                                            Scope = item.Scope,
                                                                            Property = (string)p.Attribute("Name"),
                                                                            Value = (string)p.Attribute("Value")
                                                                        }).ToArray();
                    break;
                case Noah4SystemCommandEnum.GetConfigInstalledScopes:
                    data = store.Elements("Scope").Select(s => (string)s.Attribute("Name")).ToArray();
                    break;
            }
        }

        public void Dispose()
        {
        }
    }
}
