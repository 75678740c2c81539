/*
 * Loads a JSON settings object of type T from an etc folder next to the executable's folder. On
 * first use it writes a default file instead and throws, so the run stops until that file is
 * edited.
 */
using ACL.Sys;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;

namespace Bob
{
    public static class EtcHandler<T> where T : class
    {
        public static T LoadOrCreate(string fileName = null, T config = null)
        {
            var exeDir = Tools.ExeDirectory;
            // With the executable in /app/bin, this resolves to /app/etc.
            var etcDir = Path.GetFullPath(Path.Combine(exeDir, "..", "etc"));
            if (!Directory.Exists(etcDir))
            {
                Trace.WriteLine("create etc dir " + etcDir);
                Directory.CreateDirectory(etcDir);
            }

            var className = typeof(T).Name;
            var credFilePath = Path.Combine(etcDir, (fileName ?? className) + ".json");
            if (!File.Exists(credFilePath))
            {
                // Without a passed config, T needs a public parameterless constructor.
                config ??= Activator.CreateInstance<T>();

                File.WriteAllText(credFilePath, JsonConvert.SerializeObject(config));
                Trace.WriteLine("created config file " + credFilePath);
                // Because this throws after writing, callers never receive an unedited default.
                throw new Exception("config file " + credFilePath + " needs to be adjusted");
            }

            Trace.WriteLine("load credential file " + credFilePath);
            var content = File.ReadAllText(credFilePath);
            return JsonConvert.DeserializeObject<T>(content);
        }
    }
}
