// Stand-in for BepInEx, the plugin loader, which can't run here: the plugin attribute, the plugin
// base class and its log source.
using System;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string Name { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.Name = Name;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Logger = new Logging.ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
        }

        protected Logging.ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel
    {
        Error,
        Warning
    }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }

        public LogEventArgs(object data, LogLevel level)
        {
            Data = data;
            Level = level;
        }
    }

    // Prints each entry with its level to the console and raises LogEvent with it.
    public class ManualLogSource
    {
        public string SourceName { get; }

        public event EventHandler<LogEventArgs> LogEvent;

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void Log(LogLevel level, object data)
        {
            Console.WriteLine("[" + level + ":" + SourceName + "] " + data);
            LogEvent?.Invoke(this, new LogEventArgs(data, level));
        }

        public void LogError(object data)
        {
            Log(LogLevel.Error, data);
        }

        public void LogWarning(object data)
        {
            Log(LogLevel.Warning, data);
        }
    }
}
