// Stand-in for ArcGIS Pro's framework (ArcGIS.Desktop.Framework), part of the host program that is
// not rebuilt: it loads an add-in from its Config.daml, creates its module, buttons and tools by
// id, clicks buttons, sets the current tool, closes, and runs queued tasks one at a time.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Linq;

using ArcGIS.Desktop.Framework.Contracts;
using Module = ArcGIS.Desktop.Framework.Contracts.Module;

namespace ArcGIS.Desktop.Framework.Contracts
{
    public abstract class PlugIn
    {
        public object LargeImage { get; set; }
    }

    public abstract class Button : PlugIn
    {
        protected internal virtual void OnClick() { }
    }

    public abstract class Module
    {
        protected internal virtual bool CanUnload() { return true; }
    }
}

namespace ArcGIS.Desktop.Framework
{
    public static class FrameworkApplication
    {
        private static readonly Dictionary<string, Type> classes = new Dictionary<string, Type>();
        private static readonly Dictionary<string, object> created = new Dictionary<string, object>();

        /// <summary>
        /// The DAML id of the current tool.
        /// </summary>
        public static string CurrentTool { get; private set; }

        /// <summary>
        /// Host side: reads the add-in's Config.daml and loads its assembly from the same folder.
        /// Each element with an id and a className declares a plug-in of that class.
        /// </summary>
        public static void LoadAddIn(string configDaml)
        {
            XElement root = XDocument.Load(configDaml).Root;
            Assembly assembly = Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(configDaml)), (string)root.Attribute("defaultAssembly")));
            foreach (XElement element in root.Descendants().Where(e => e.Attribute("id") != null && e.Attribute("className") != null))
            {
                classes[(string)element.Attribute("id")] = assembly.GetType(root.Attribute("defaultNamespace").Value + "." + element.Attribute("className").Value, true);
            }
        }

        /// <summary>
        /// A plug-in is created on its first use and kept.
        /// </summary>
        private static object GetPlugIn(string id)
        {
            lock (created)
            {
                object plugIn;
                if (!created.TryGetValue(id, out plugIn)) created[id] = plugIn = Activator.CreateInstance(classes[id], true);
                return plugIn;
            }
        }

        public static Module FindModule(string id) { return (Module)GetPlugIn(id); }

        public static Task SetCurrentToolAsync(string id)
        {
            GetPlugIn(id);
            CurrentTool = id;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Host side: a click on the button. An exception from OnClick is reported, and false returned.
        /// </summary>
        public static bool Click(string id)
        {
            try
            {
                ((Button)GetPlugIn(id)).OnClick();
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine("The click on '" + id + "' failed: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Host side: every created module is asked whether it can unload; true when all can.
        /// </summary>
        public static bool Close()
        {
            List<Module> modules;
            lock (created) modules = created.Values.OfType<Module>().ToList();
            return modules.Select(module => module.CanUnload()).ToList().All(canUnload => canUnload);
        }
    }
}

namespace ArcGIS.Desktop.Framework.Threading.Tasks
{
    /// <summary>
    /// ArcGIS Pro's worker thread: queued actions run one at a time, in order.
    /// </summary>
    public static class QueuedTask
    {
        private static Task last = Task.CompletedTask;

        public static Task Run(Action action)
        {
            lock (typeof(QueuedTask)) return last = last.ContinueWith(previous => action(), TaskScheduler.Default);
        }
    }
}
