// Host example: a stand-in for SimHub (the host program, which can't be had here). It does
// SimHub's part and no more: loads the plug-in from its folder, calls Init, feeds game-data
// frames from a JSON-lines file at SimHub's pace, prints the published DalroLia.* properties
// and calls End.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using GameReaderCommon;
using SimHub.Plugins;

namespace SimHubHost
{
    /// <summary>
    /// Main feeds each non-blank line through ReadFrame, which copies the frame's Properties
    /// straight into the one shared PluginManager and fills GameData by reflection with Convert,
    /// before handing the frame to the plug-in's DataUpdate. Print, both between frames and after
    /// the last one, shows the plug-in's published properties. End is called only after the whole
    /// file has been read.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: SimHubHost.exe <frames.jsonl> [--interval seconds] [--hz frames-per-second]");
                return 2;
            }
            double interval = Option(args, "--interval", 0);
            double hz = Option(args, "--hz", 10);
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            IDataPlugin plugin = LoadPlugin(Path.Combine(folder, "DalroLia.V2.SimHub.dll"));
            var manager = new PluginManager();
            plugin.PluginManager = manager;
            plugin.Init(manager);
            Console.WriteLine("Init: " + plugin.GetType().FullName);
            DateTime nextPrint = DateTime.UtcNow.AddSeconds(interval);
            var json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            foreach (string line in File.ReadLines(args[0]))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                GameData data = ReadFrame(json, line, manager);
                // OldData is never set, so the plug-in always gets null there, whereas SimHub
                // passes the previous frame's data alongside NewData.
                plugin.DataUpdate(manager, ref data);
                Thread.Sleep(TimeSpan.FromSeconds(1.0 / hz));
                if (interval > 0 && DateTime.UtcNow >= nextPrint)
                {
                    Print(manager);
                    nextPrint = DateTime.UtcNow.AddSeconds(interval);
                }
            }
            Print(manager);
            plugin.End(manager);
            Console.WriteLine("End");
            return 0;
        }

        /// <summary>The first class of the plug-in's assembly that implements IDataPlugin.</summary>
        public static IDataPlugin LoadPlugin(string path)
        {
            Assembly assembly = Assembly.LoadFrom(path);
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
            Type type = types.First(t => typeof(IDataPlugin).IsAssignableFrom(t) && !t.IsAbstract);
            return (IDataPlugin)Activator.CreateInstance(type);
        }

        /// <summary>
        /// One frame: {"GameRunning":..,"GameName":..,"NewData":{..},"Properties":{..},"Native":{..}}.
        /// Properties are SimHub's own game properties that plug-ins read by name; Native is LMU's
        /// native telemetry, handed over as the raw data object.
        /// </summary>
        public static GameData ReadFrame(JavaScriptSerializer json, string line, PluginManager manager)
        {
            var frame = (Dictionary<string, object>)json.DeserializeObject(line);
            object properties;
            if (frame.TryGetValue("Properties", out properties) && properties is Dictionary<string, object>)
                foreach (var property in (Dictionary<string, object>)properties) manager.SetGameProperty(property.Key, property.Value);
            frame.Remove("Properties");
            object native;
            frame.TryGetValue("Native", out native);
            frame.Remove("Native");
            var data = (GameData)Convert(frame, typeof(GameData));
            if (native != null && data.NewData != null)
                data.NewData.RawData = new LmuRawData { LMUNativeTelemetry = (LMUNativeTelemetry)Convert(native, typeof(LMUNativeTelemetry)) };
            return data;
        }

        /// <summary>
        /// Fills public fields and properties from parsed JSON (Mono's JavaScriptSerializer turns
        /// no JSON array into a typed array). Times are "hh:mm:ss.fff" strings.
        /// </summary>
        public static object Convert(object value, Type type)
        {
            if (value == null) return null;
            var members = value as IDictionary<string, object>;
            if (members != null)
            {
                object target = Activator.CreateInstance(type);
                foreach (var member in members)
                {
                    FieldInfo field = type.GetField(member.Key);
                    PropertyInfo property = type.GetProperty(member.Key);
                    if (field != null) field.SetValue(target, Convert(member.Value, field.FieldType));
                    else if (property != null) property.SetValue(target, Convert(member.Value, property.PropertyType), null);
                }
                return target;
            }
            var items = value as System.Collections.IList;
            if (items != null && type.IsArray)
            {
                Array array = Array.CreateInstance(type.GetElementType(), items.Count);
                for (int i = 0; i < items.Count; i++) array.SetValue(Convert(items[i], type.GetElementType()), i);
                return array;
            }
            if (items != null && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (System.Collections.IList)Activator.CreateInstance(type);
                foreach (object item in items) list.Add(Convert(item, type.GetGenericArguments()[0]));
                return list;
            }
            if ((Nullable.GetUnderlyingType(type) ?? type) == typeof(TimeSpan)) return TimeSpan.Parse((string)value, System.Globalization.CultureInfo.InvariantCulture);
            if (type == typeof(object)) return value;
            return System.Convert.ChangeType(value, Nullable.GetUnderlyingType(type) ?? type, System.Globalization.CultureInfo.InvariantCulture);
        }

        private static void Print(PluginManager manager)
        {
            foreach (string name in manager.PublishedProperties.Where(n => n.StartsWith("DalroLia.", StringComparison.Ordinal)))
                Console.WriteLine(name + " = " + manager.GetPropertyValue(name));
        }

        private static double Option(string[] args, string name, double fallback)
        {
            int index = Array.IndexOf(args, name);
            double value;
            return index >= 0 && index + 1 < args.Length && double.TryParse(args[index + 1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value) ? value : fallback;
        }
    }
}
