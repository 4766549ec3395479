// Stand-in for Noah 4's NOAHConsoleLib.Common: what a console plug-in implements.
using System;
using System.Collections.Generic;

namespace NOAHConsoleLib.Common
{
    public enum PluginType
    {
        PlugInMainMenu
    }

    public class PluginMsg
    {
    }

    public class SubItem
    {
    }

    public interface INOAHConsoleObject
    {
    }

    public interface IPlugin
    {
        System.Drawing.Icon CaptionIcon { get; }

        string Caption { get; }

        int SubIndex { get; }

        bool HasTrayMenu { get; }

        bool CanClose();

        INOAHConsoleObject NOAHConsoleObject { get; set; }

        string GroupCaption { get; }

        void AddTrayMenu(System.Windows.Forms.MenuItem itm);

        int Group { get; }

        List<SubItem> SubItems { get; }

        void ActivateSubItem(Guid guid);

        bool Initialize();

        PluginType Plugin { get; }

        object SendMessage(PluginMsg Msg);
    }
}
