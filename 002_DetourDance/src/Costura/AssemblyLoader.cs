/*
 * Resolves assembly load failures from compressed copies embedded as manifest resources. Attach
 * hooks ResolveAssembly onto the current AppDomain's AssemblyResolve event once. Each request then
 * checks, in order, a cache of past misses, the assemblies already loaded, and the resource table.
 * A hit in the table is inflated from DEFLATE data into memory and loaded, with symbols when a
 * matching symbol entry exists. Misses are remembered, so later requests for the same name return
 * at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;

namespace Costura
{
    internal static class AssemblyLoader
    {
        /// <summary>
        /// Guards nullCache, because the resolve event can be raised from several threads at once.
        /// </summary>
        private static object nullCacheLock = new object();
        /// <summary>
        /// Holds full requested names that produced no assembly; only the keys matter, and the bool
        /// value is never read.
        /// </summary>
        private static Dictionary<string, bool> nullCache = new Dictionary<string, bool>();
        /// <summary>
        /// Keys are lower-case simple names, which ReadFromEmbeddedResources may prefix with a
        /// culture name and a dot; values name compressed manifest resources.
        /// </summary>
        private static Dictionary<string, string> assemblyNames = new Dictionary<string, string>
        {
            { "detourcore", "costura.detourcore.dll.compressed" },
            { "calvanexweaverutilities", "costura.calvanexweaverutilities.dll.compressed" },
            { "reffundamentallib", "costura.reffundamentallib.dll.compressed" },
            { "refcalvanexprotect", "costura.refcalvanexprotect.dll.compressed" },
        };
        /// <summary>
        /// Uses the same keys as assemblyNames; only detourcore has embedded debug symbols, so
        /// every other assembly loads without them.
        /// </summary>
        private static Dictionary<string, string> symbolNames = new Dictionary<string, string>
        {
            { "detourcore", "costura.detourcore.pdb.compressed" },
        };
        /// <summary>
        /// Stays 0 until Attach first runs, then becomes 1; it is written only through Interlocked.
        /// </summary>
        private static int isAttached;

        /// <summary>
        /// Maps a null culture to the empty string, so a missing culture and the invariant culture
        /// compare equal.
        /// </summary>
        private static string CultureToString(CultureInfo culture) => culture == null ? "" : culture.Name;

        /// <summary>
        /// Returns the first loaded assembly whose simple name and culture match the request
        /// case-insensitively; version and public key token are ignored, so any loaded version
        /// satisfies the request.
        /// </summary>
        private static Assembly ReadExistingAssembly(AssemblyName name)
        {
            foreach (var loaded in AppDomain.CurrentDomain.GetAssemblies())
            {
                var loadedName = loaded.GetName();
                bool sameName = string.Equals(loadedName.Name, name.Name, StringComparison.InvariantCultureIgnoreCase);
                bool sameCulture = string.Equals(CultureToString(loadedName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase);
                if (sameName && sameCulture)
                    return loaded;
            }
            return null;
        }

        /// <summary>
        /// Copies in 81920-byte chunks until Read returns 0.
        /// </summary>
        private static void CopyTo(Stream source, Stream destination)
        {
            var buffer = new byte[81920];
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
                destination.Write(buffer, 0, read);
        }

        private static Stream LoadStream(string fullName)
        {
            var executing = Assembly.GetExecutingAssembly();
            // A name without the .compressed suffix is returned as the raw resource stream.
            if (!fullName.EndsWith(".compressed"))
                return executing.GetManifestResourceStream(fullName);

            // Inflates the whole resource into a MemoryStream. The resource and DeflateStream are
            // disposed on return, but the MemoryStream stays open, belongs to the caller, and is
            // rewound to 0 so reading starts at the beginning.
            using (var resource = executing.GetManifestResourceStream(fullName))
            using (var inflater = new DeflateStream(resource, CompressionMode.Decompress))
            {
                var memory = new MemoryStream();
                CopyTo(inflater, memory);
                memory.Position = 0;
                return memory;
            }
        }

        private static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            // Returns null when the key has no entry, which ReadFromEmbeddedResources treats as
            // not embedded.
            return resourceNames.TryGetValue(name, out var resourceName) ? LoadStream(resourceName) : null;
        }

        private static byte[] ReadStream(Stream stream)
        {
            // Allocates Length bytes and fills them with one Read, so it needs a stream with a
            // known length, such as the MemoryStream that LoadStream builds.
            var data = new byte[stream.Length];
            stream.Read(data, 0, data.Length);
            return data;
        }

        private static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            // Example: "DetourCore, Culture=neutral" gives the key "detourcore". A culture such as
            // ja-JP gives "ja-JP.detourcore", and since the table holds no culture-prefixed keys,
            // that lookup finds nothing.
            string key = requestedAssemblyName.Name.ToLowerInvariant();
            var culture = requestedAssemblyName.CultureInfo;
            if (culture != null && !string.IsNullOrEmpty(culture.Name))
                key = culture.Name + "." + key;

            byte[] assemblyData;
            using (var assemblyStream = LoadStream(assemblyNames, key))
            {
                if (assemblyStream == null)
                    return null;
                assemblyData = ReadStream(assemblyStream);
            }

            // The assembly bytes are read and their stream disposed before symbols are looked up;
            // when a symbol entry exists, both byte arrays go to Assembly.Load.
            using (var symbolStream = LoadStream(symbolNames, key))
            {
                if (symbolStream != null)
                    return Assembly.Load(assemblyData, ReadStream(symbolStream));
            }

            return Assembly.Load(assemblyData);
        }

        public static Assembly ResolveAssembly(object sender, ResolveEventArgs e)
        {
            lock (nullCacheLock)
            {
                // A name that failed before returns null without touching loaded assemblies or
                // resources.
                if (nullCache.ContainsKey(e.Name))
                    return null;
            }

            var requested = new AssemblyName(e.Name);
            var assembly = ReadExistingAssembly(requested);
            if (assembly != null)
                return assembly;

            assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, requested);
            if (assembly == null)
            {
                lock (nullCacheLock)
                {
                    nullCache[e.Name] = true;
                }
                // The miss is cached first, so a re-entrant resolve for the same name during this
                // Assembly.Load returns null at once. Only retargetable references get this
                // fallback; any other miss returns null.
                if ((requested.Flags & AssemblyNameFlags.Retargetable) != 0)
                    assembly = Assembly.Load(requested);
            }
            return assembly;
        }

        public static void Attach()
        {
            // Exchange sets the flag and returns the previous value, so only the first call adds
            // the handler, even among concurrent callers.
            if (Interlocked.Exchange(ref isAttached, 1) == 1)
                return;
            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
        }
    }
}
