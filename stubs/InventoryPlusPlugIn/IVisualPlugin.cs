// Stand-in for the InventoryPlus host's plug-in contract assembly (InventoryPlusPlugIn.dll).
// The host program hands in the real one when it loads the plug-in; this copy holds only
// what PaymentTerminalPlugin implements and uses, so that the plug-in builds and runs here.
using System;
using System.Collections.Generic;

namespace InventoryPlusPlugIn
{
    public interface IVisualPlugin
    {
        string Name { get; set; }
        string Connection { get; set; }
        byte[] image { get; }
        List<PluginType> Extention { get; }
        object param { get; set; }
        int Permission { get; }

        event EventHandler<PluginEventArgs> RaisePluginEvent;

        void Proc();
        void Func(dynamic paramIn);
        object GetView();
        object GetView(dynamic paramIn);
    }

    public enum PluginType
    {
        UserInterface
    }

    public class PluginEventArgs : EventArgs
    {
        public PluginType pluginType { get; set; }
        public object param { get; set; }
        public object Result { get; set; }
    }
}
