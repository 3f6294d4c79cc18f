/*
 * Resolves assemblies the runtime cannot find by loading copies embedded as manifest resources in
 * the executing assembly, once Attach hooks ResolveAssembly onto the current AppDomain's
 * AssemblyResolve event. Each request first checks a cache of names already known to fail. It then
 * reuses any loaded assembly with the same simple name and culture. Otherwise it looks up the
 * lower-cased name in the static tables the static constructor fills, inflates ".compressed"
 * resources with Deflate, and loads the bytes, with symbols when a symbol entry exists. Names that
 * fail go into the shared cache, which a lock guards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;


namespace Costura
{
    internal static class AssemblyLoader
    {
        /// <summary>
        /// Guards nullCache, because AssemblyResolve can be raised on several threads at once.
        /// </summary>
        static object nullCacheLock = new object();
        /// <summary>
        /// Keyed by the full requested name string (e.Name), so two requests that differ only in
        /// version are cached apart.
        /// </summary>
        static Dictionary<string, bool> nullCache = new Dictionary<string, bool>();
        /// <summary>
        /// Keys are lower-case simple names, with the culture name as a prefix for satellite
        /// assemblies; values are resource names in this assembly.
        /// </summary>
        static Dictionary<string, string> assemblyNames = new Dictionary<string, string>();
        /// <summary>
        /// Only one assembly has an embedded symbol resource, so the symbol lookup misses for every
        /// other name.
        /// </summary>
        static Dictionary<string, string> symbolNames = new Dictionary<string, string>();
        
        static AssemblyLoader()
        {
            assemblyNames.Add("lanvitia.ftdiwrapper", "costura.lanvitia.ftdiwrapper.dll.compressed");
            assemblyNames.Add("fastftd2xx", "costura.fastftd2xx.dll.compressed");
            assemblyNames.Add("microsoft.expression.interactions", "costura.microsoft.expression.interactions.dll.compressed");
            assemblyNames.Add("microsoft.practices.prism", "costura.microsoft.practices.prism.dll.compressed");
            assemblyNames.Add("microsoft.practices.prism.interactivity", "costura.microsoft.practices.prism.interactivity.dll.compressed");
            assemblyNames.Add("microsoft.practices.prism.unityextensions", "costura.microsoft.practices.prism.unityextensions.dll.compressed");
            assemblyNames.Add("microsoft.practices.servicelocation", "costura.microsoft.practices.servicelocation.dll.compressed");
            symbolNames.Add("microsoft.practices.servicelocation", "costura.microsoft.practices.servicelocation.pdb.compressed");
            assemblyNames.Add("microsoft.practices.unity.configuration", "costura.microsoft.practices.unity.configuration.dll.compressed");
            assemblyNames.Add("microsoft.practices.unity", "costura.microsoft.practices.unity.dll.compressed");
            assemblyNames.Add("system.windows.interactivity", "costura.system.windows.interactivity.dll.compressed");
        }

        static string CultureToString(System.Globalization.CultureInfo culture)
        {
            // A null culture maps to "", the same as a neutral culture's Name, so the two compare
            // equal in ReadExistingAssembly.
            if (culture == null)
            {
                return "";
            }

            return culture.Name;
        }

        /// <summary>
        /// Version and public key are ignored, so the first loaded assembly whose name and culture
        /// match wins, whatever its version.
        /// </summary>
        static Assembly ReadExistingAssembly(AssemblyName name)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                AssemblyName testName = assembly.GetName();

                if (String.Equals(testName.Name, name.Name, StringComparison.InvariantCultureIgnoreCase) &&
                    String.Equals(CultureToString(testName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase))
                {
                    return assembly;
                }
            }
            
            return null;
        }
        
        static void CopyTo(Stream source, Stream destination)
        {
            // Copies in 81920-byte chunks until Read returns 0, which marks the end of the stream.
            byte[] buffer = new byte[81920];
            int read;

            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, read);
            }
        }

        static Stream LoadStream(string fullName)
        {
            Assembly thisAssembly = Assembly.GetExecutingAssembly();
            
            if (fullName.EndsWith(".compressed"))
            {
                using (Stream compressedStream = thisAssembly.GetManifestResourceStream(fullName))
                using (DeflateStream deflateStream = new DeflateStream(compressedStream, CompressionMode.Decompress))
                {
                    var memStream = new MemoryStream();

                    CopyTo(deflateStream, memStream);

                    // Rewinds the stream so callers read from the start; the MemoryStream stays
                    // open after the using blocks dispose the resource and Deflate streams.
                    memStream.Position = 0;

                    return memStream;
                }
            }

            // Resources not marked ".compressed" are returned as the raw resource stream.
            return thisAssembly.GetManifestResourceStream(fullName);
        }
        
        static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            string resourceName;
            if (resourceNames.TryGetValue(name, out resourceName))
            {
                return LoadStream(resourceName);
            }

            // A null result tells ReadFromEmbeddedResources that no resource is mapped to this
            // name.
            return null;
        }

        static byte[] ReadStream(Stream stream)
        {
            // The buffer is sized from stream.Length and filled by a single Read call.
            byte[] buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            return buffer;
        }

        static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            // Example: "Microsoft.Practices.Unity, Culture=neutral" gives
            // "microsoft.practices.unity", which maps to
            // "costura.microsoft.practices.unity.dll.compressed". With culture "de" the key
            // becomes "de.microsoft.practices.unity", which has no entry, so the method returns
            // null.
            string name = requestedAssemblyName.Name.ToLowerInvariant();

            if (requestedAssemblyName.CultureInfo != null && !String.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                name = requestedAssemblyName.CultureInfo.Name + "." + name;
            }
            
            byte[] assemblyBytes;
            using (Stream assemblyStream = LoadStream(assemblyNames, name))
            {
                if (assemblyStream == null)
                {
                    return null;
                }
                assemblyBytes = ReadStream(assemblyStream);
            }
            using (Stream symbolsStream = LoadStream(symbolNames, name))
            {
                if (symbolsStream != null)
                {
                    var symbolsBytes = ReadStream(symbolsStream);
                    // Only this branch loads symbols; without a symbol entry the assembly loads
                    // from its bytes alone.
                    return Assembly.Load(assemblyBytes, symbolsBytes);
                }
            }
            return Assembly.Load(assemblyBytes);
        }

        public static Assembly ResolveAssembly(object sender, ResolveEventArgs e)
        {
            lock (nullCacheLock)
            {
                // A cached miss returns null at once, without parsing the name or searching again.
                if (nullCache.ContainsKey(e.Name))
                {
                    return null;
                }
            }

            AssemblyName name = new AssemblyName(e.Name);

            // Checking loaded assemblies first keeps the same assembly from being loaded twice.
            Assembly existingAssembly = ReadExistingAssembly(name);
            if (existingAssembly != null)
            {
                return existingAssembly;
            }
            
            var assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, name);
            
            if (assembly == null)
            {
                lock (nullCacheLock)
                {
                    // The miss is recorded before the retargetable fallback runs, so later
                    // requests for the same name return null at the cache check even if
                    // Assembly.Load would succeed.
                    nullCache[e.Name] = true;
                }

                if ((name.Flags & AssemblyNameFlags.Retargetable) != 0)
                {
                    // This is a WinRT assembly.  Attempt to load it from a framework assembly instead of from our embedded resources.
                    assembly = Assembly.Load(name);
                }
            }

            return assembly;
        }

        /// <summary>
        /// An int rather than a bool, so that Interlocked.Exchange can be used on it.
        /// </summary>
        static int isAttached;

        public static void Attach()
        {
            // Exchange stores 1 and returns the old value, so only the first caller gets past this
            // check and the handler is subscribed once, even under concurrent calls.
            if (Interlocked.Exchange(ref isAttached, 1) == 1)
            {
                return;
            }

            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
        }
    }
}
