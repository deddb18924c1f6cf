/*
 * Resolves assembly load requests for the current AppDomain from assemblies embedded as manifest
 * resources in the executing assembly. Attach hooks ResolveAssembly to AssemblyResolve once, and
 * the static constructor fills assemblyNames, which maps lowercase names (culture-prefixed for
 * satellites) to resource names. On each request ResolveAssembly checks nullCache for earlier
 * misses, then assemblies already loaded, then the embedded resources. ".compressed" resources are
 * inflated with Deflate, and symbols are loaded alongside when symbolNames has a matching entry.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.IO;
using System.IO.Compression;
using System.Globalization;

namespace Costura
{
    static class AssemblyLoader 
    {
        /// <summary>
        /// Guards nullCache, because AssemblyResolve can be raised on several threads at once.
        /// </summary>
        static object nullCacheLock = new object();
        /// <summary>
        /// Holds full names that no source could resolve; only the keys are read, and the stored
        /// value is always true.
        /// </summary>
        static Dictionary<string, bool> nullCache = new Dictionary<string, bool>();
        /// <summary>
        /// Keys are lowercase simple names, prefixed with the culture name and a dot for satellite
        /// assemblies; values are manifest resource names.
        /// </summary>
        static Dictionary<string, string> assemblyNames = new Dictionary<string, string>();
        /// <summary>
        /// Uses the same key scheme as assemblyNames; a present key makes the matching symbol bytes
        /// load together with the assembly.
        /// </summary>
        static Dictionary<string, string> symbolNames = new Dictionary<string, string>();
        /// <summary>
        /// Stays 0 until Attach first runs, then becomes 1; it is swapped with Interlocked so the
        /// handler is subscribed only once.
        /// </summary>
        static int isAttached;
    
        /// <summary>
        /// Maps a null culture to "", so it compares equal to the invariant culture, whose Name is
        /// also "".
        /// </summary>
        static string CultureToString(CultureInfo culture)
        {
            if (culture == null)
            {
                return "";
            }
    
            return culture.Name;
        }
    
        /// <summary>
        /// Matches on simple name and culture only, both case-insensitively; version and public key
        /// token are ignored, so a request for any version of an already loaded name returns that
        /// loaded assembly.
        /// </summary>
        static Assembly ReadExistingAssembly(AssemblyName name)
        {
            var loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies();
    
            foreach (var loadedAssembly in loadedAssemblies)
            {
                var loadedAssemblyName = loadedAssembly.GetName();
    
                if (string.Equals(loadedAssemblyName.Name, name.Name, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(CultureToString(loadedAssemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.OrdinalIgnoreCase))
                {
                    return loadedAssembly;
                }
            }
    
            return null;
        }
    
        /// <summary>
        /// Copies in 81920-byte chunks until Read returns 0 at end of stream.
        /// </summary>
        static void CopyTo(Stream source, Stream destination)
        {
            var buffer = new byte[81920];
            int read;
    
            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, read);
            }
        }
    
        /// <summary>
        /// A ".compressed" resource is fully inflated into a MemoryStream rewound to 0, so the
        /// caller gets a seekable stream with a Length after the resource and deflate streams are
        /// disposed; any other name returns the raw resource stream.
        /// </summary>
        static Stream LoadStream(string fullName)
        {
            var executingAssembly = Assembly.GetExecutingAssembly();

            if (fullName.EndsWith(".compressed"))
            {
                using (var compressedStream = executingAssembly.GetManifestResourceStream(fullName))
                using (var deflateStream = new DeflateStream(compressedStream, CompressionMode.Decompress))
                {
                    var memoryStream = new MemoryStream();
                    CopyTo(deflateStream, memoryStream);
                    memoryStream.Position = 0;
    
                    return memoryStream;
                }
            }
    
            return executingAssembly.GetManifestResourceStream(fullName);
        }
    
        /// <summary>
        /// Returns null when the key has no entry, which callers treat as "not embedded".
        /// </summary>
        static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            if (resourceNames.TryGetValue(name, out var resourceName))
            {
                return LoadStream(resourceName);
            }
    
            return null;
        }
    
        /// <summary>
        /// Sizes the array from stream.Length, which the MemoryStream from LoadStream provides.
        /// </summary>
        static byte[] ReadStream(Stream stream)
        {
            var buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            return buffer;
        }
    
        static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            // Builds the lookup key, e.g. "Newtonsoft.Json" becomes "newtonsoft.json", and culture
            // "de" with "AeroWizard.resources" becomes "de.aerowizard.resources"; the culture part
            // is not lowercased, matching keys such as "zh-CN.timespan2.resources".
            var name = $"{requestedAssemblyName.Name.ToLowerInvariant()}";

            // A neutral or invariant culture has an empty name, so no prefix is added.
            if (requestedAssemblyName.CultureInfo != null && !string.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                name = $"{requestedAssemblyName.CultureInfo.Name}.{name}";
            }
    
            byte[] bytes;

            using (var stream = LoadStream(assemblyNames, name))
            {
                // With no embedded assembly the method returns before any symbol lookup.
                if (stream == null)
                {
                    return null;
                }

                bytes = ReadStream(stream);
            }

            // When symbols are embedded under the same key they are passed to Assembly.Load with
            // the assembly bytes.
            using (var stream = LoadStream(symbolNames, name))
            {
                if (stream != null)
                {
                    var symbolBytes = ReadStream(stream);
                    return Assembly.Load(bytes, symbolBytes);
                }
            }
    
            return Assembly.Load(bytes);
        }
    
        public static Assembly ResolveAssembly(object sender, ResolveEventArgs e)
        {
            // The lock covers only the cache check, so a name that failed before returns null at
            // once without repeating the search.
            lock (nullCacheLock)
            {
                if (nullCache.ContainsKey(e.Name))
                {
                    return null;
                }
            }

            var name = new AssemblyName(e.Name);

            // Returning an assembly that is already loaded keeps a second copy from being loaded
            // from resources.
            var existingAssembly = ReadExistingAssembly(name);
            if (existingAssembly != null)
            {
                return existingAssembly;
            }

            var assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, name);

            // The failed name is recorded before the retargetable fallback runs, so later requests
            // for it return null from the cache even when that fallback succeeds.
            if (assembly == null)
            {
                lock (nullCacheLock)
                {
                    nullCache[e.Name] = true;
                }

                // A retargetable name is handed to Assembly.Load so normal probing can try it.
                if ((name.Flags & AssemblyNameFlags.Retargetable) != 0)
                {
                    assembly = Assembly.Load(name);
                }
            }

            // A null result tells the runtime this handler could not resolve the name.
            return assembly;
        }

        public static void Attach()
        {
            // Exchange returns the previous value, so every call after the first sees 1 and
            // returns without subscribing again.
            if (Interlocked.Exchange(ref isAttached, 1) == 1)
            {
                return;
            }

            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
        }

        /// <summary>
        /// Runs before any member is first used, so the table is filled before ResolveAssembly
        /// reads it. Every value ends in ".compressed", so LoadStream inflates each one, and Add
        /// throws if a key is added twice.
        /// </summary>
        static AssemblyLoader()
        {
            assemblyNames.Add("activedirectoryobjectpicker", "costura.activedirectoryobjectpicker.dll.compressed");
            assemblyNames.Add("aerowizard", "costura.aerowizard.dll.compressed");
            assemblyNames.Add("ar.timespan2.resources", "costura.ar.timespan2.resources.dll.compressed");
            assemblyNames.Add("commandline", "costura.commandline.dll.compressed");
            assemblyNames.Add("costura", "costura.costura.dll.compressed");
            assemblyNames.Add("da.timespan2.resources", "costura.da.timespan2.resources.dll.compressed");
            assemblyNames.Add("de.aerowizard.resources", "costura.de.aerowizard.resources.dll.compressed");
            assemblyNames.Add("de.microsoft.win32.taskscheduler.resources", "costura.de.microsoft.win32.taskscheduler.resources.dll.compressed");
            assemblyNames.Add("de.timespan2.resources", "costura.de.timespan2.resources.dll.compressed");
            assemblyNames.Add("es.aerowizard.resources", "costura.es.aerowizard.resources.dll.compressed");
            assemblyNames.Add("es.microsoft.win32.taskscheduler.resources", "costura.es.microsoft.win32.taskscheduler.resources.dll.compressed");
            assemblyNames.Add("es.timespan2.resources", "costura.es.timespan2.resources.dll.compressed");
            assemblyNames.Add("fr.aerowizard.resources", "costura.fr.aerowizard.resources.dll.compressed");
            assemblyNames.Add("fr.microsoft.win32.taskscheduler.resources", "costura.fr.microsoft.win32.taskscheduler.resources.dll.compressed");
            assemblyNames.Add("fr.timespan2.resources", "costura.fr.timespan2.resources.dll.compressed");
            assemblyNames.Add("groupcontrols", "costura.groupcontrols.dll.compressed");
            assemblyNames.Add("it.aerowizard.resources", "costura.it.aerowizard.resources.dll.compressed");
            assemblyNames.Add("it.microsoft.win32.taskscheduler.resources", "costura.it.microsoft.win32.taskscheduler.resources.dll.compressed");
            assemblyNames.Add("it.timespan2.resources", "costura.it.timespan2.resources.dll.compressed");
            assemblyNames.Add("ko.timespan2.resources", "costura.ko.timespan2.resources.dll.compressed");
            assemblyNames.Add("microsoft.win32.taskscheduler", "costura.microsoft.win32.taskscheduler.dll.compressed");
            assemblyNames.Add("newtonsoft.json", "costura.newtonsoft.json.dll.compressed");
            assemblyNames.Add("nl.timespan2.resources", "costura.nl.timespan2.resources.dll.compressed");
            assemblyNames.Add("pl.aerowizard.resources", "costura.pl.aerowizard.resources.dll.compressed");
            assemblyNames.Add("pl.microsoft.win32.taskscheduler.resources", "costura.pl.microsoft.win32.taskscheduler.resources.dll.compressed");
            assemblyNames.Add("pl.timespan2.resources", "costura.pl.timespan2.resources.dll.compressed");
            assemblyNames.Add("pt.timespan2.resources", "costura.pt.timespan2.resources.dll.compressed");
            assemblyNames.Add("ru.aerowizard.resources", "costura.ru.aerowizard.resources.dll.compressed");
            assemblyNames.Add("ru.microsoft.win32.taskscheduler.resources", "costura.ru.microsoft.win32.taskscheduler.resources.dll.compressed");
            assemblyNames.Add("ru.timespan2.resources", "costura.ru.timespan2.resources.dll.compressed");
            assemblyNames.Add("se.timespan2.resources", "costura.se.timespan2.resources.dll.compressed");
            assemblyNames.Add("system.net.http.formatting", "costura.system.net.http.formatting.dll.compressed");
            assemblyNames.Add("timespan2", "costura.timespan2.dll.compressed");
            assemblyNames.Add("zh-CN.aerowizard.resources", "costura.zh-CN.aerowizard.resources.dll.compressed");
            assemblyNames.Add("zh-CN.microsoft.win32.taskscheduler.resources", "costura.zh-CN.microsoft.win32.taskscheduler.resources.dll.compressed");
            assemblyNames.Add("zh-CN.timespan2.resources", "costura.zh-CN.timespan2.resources.dll.compressed");
        }
    }
}
