using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Elderen.Reflection;

// This class resolves external assemblies from a set of reference paths outside the current one.
//
// This class uses the events of the AppDomain to resolve assemblies.
// It will respond to references missing for assembly load issues.
// 
// It also performs some preloading, by walking the assembly's reference tables when a new assembly
// is loaded, so that the references found in the reference paths are loaded as well.
public class AssemblyResolver : MarshalByRefObject, IDisposable
{
    /// <summary>
    /// Indicates whether the assembly matching can resolve to a newer version than the one requested.
    /// </summary>
    private bool _allowNewer;

    /// <summary>
    /// The list of reference paths we are looking for assemblies in, ordered by priority
    /// </summary>
    private List<AssemblyResolverPath> _referencePaths;

    /// <summary>
    /// Read-only wrapper over the live sorted list, not a copy.
    /// </summary>
    protected IList<AssemblyResolverPath> ReferencePaths
    {
        get
        {
            return _referencePaths.AsReadOnly();
        }
    }

    /// <summary>
    /// Constructor is requesting the the details about the reference paths we are searching for assemblies in,
    /// the allowNewer flag indicating that the resolver can return newer versions when available, and the
    /// shadowCopy flag which decides if we want or not the AppDomain to shadow copy the assemblies
    /// found in the reference paths.
    /// </summary>
    public AssemblyResolver(IEnumerable<AssemblyResolverPath> referencePaths, bool allowNewer = true, bool shadowCopy = true)
    {
        if (referencePaths == null)
        {
            throw new ArgumentNullException("referencePaths");
        }

        _allowNewer = allowNewer;
        // Ascending sort, so the lowest Priority is searched first; OrderBy is stable, so equal
        // priorities keep their given order.
        _referencePaths =  referencePaths.OrderBy(path => path.Priority).ToList();

        // These handlers are domain-wide, so they fire for every load in the current AppDomain,
        // not just those started by the caller.
        AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
        AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve += new ResolveEventHandler(CurrentDomain_ReflectionOnlyAssemblyResolve);
        AppDomain.CurrentDomain.TypeResolve += new ResolveEventHandler(CurrentDomain_TypeResolve);

        // This resolver walk the assembly references of the loaded assemblies.
        AppDomain.CurrentDomain.AssemblyLoad += new AssemblyLoadEventHandler(CurrentDomain_AssemblyLoad);

        // Shadow copying loads copies of the files, so the originals in the reference folders stay
        // replaceable; it only affects assemblies loaded after this point.
        if (shadowCopy)
        {
            String allPaths = string.Empty;
            foreach (AssemblyResolverPath path in _referencePaths)
            {
                // Each path gets a trailing separator, e.g. "C:\a;C:\b;".
                allPaths = allPaths + path.Path + Path.PathSeparator.ToString();
            }
            AppDomain.CurrentDomain.SetShadowCopyFiles();
            // Appends to any existing shadow-copy directories rather than replacing them.
            AppDomain.CurrentDomain.SetShadowCopyPath(AppDomain.CurrentDomain.SetupInformation.ShadowCopyDirectories + Path.PathSeparator.ToString() + allPaths);
        }
    }

    private Assembly CurrentDomain_TypeResolve(object sender, ResolveEventArgs args)
    {
        // Type names arrive as "Namespace.Type, AssemblyName, ..."; splitting only once keeps the
        // whole assembly part together. A name with no assembly part cannot be resolved here.
        String[] splitTypeName = args.Name.Split(new[] { ',' }, 2);
        if (splitTypeName.Length < 2)
        {
            return null;
        }

        AssemblyName requestedName = new AssemblyName(splitTypeName[1]);

        return ResolveAssembly(requestedName);
    }

    private readonly HashSet<string> _walkedAssemblies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    private readonly object _walkedLock = new object();

    /// <summary>
    /// Preload the dependencies of the assemblies that just got loaded
    /// </summary>
    private void CurrentDomain_AssemblyLoad(object sender, AssemblyLoadEventArgs args)
    {
        Assembly loadedAssembly = args.LoadedAssembly;
        // Dynamic assemblies have no file to walk, and GAC assemblies are left to the runtime.
        if (loadedAssembly.IsDynamic)
        {
            return;
        }

        if (loadedAssembly.GlobalAssemblyCache)
        {
            return;
        }

        // Stop when hitting recursion
        string assemblyFullName = loadedAssembly.FullName;
        // The name is recorded before walking because Assembly.Load below raises AssemblyLoad
        // again for each preloaded reference. The lock covers loads arriving on several threads.
        lock (_walkedLock)
        {
            if (!_walkedAssemblies.Add(assemblyFullName))
            {
                return;
            }
        }

        Assembly[] currentAssemblies = AppDomain.CurrentDomain.GetAssemblies();
        foreach (AssemblyName reference in loadedAssembly.GetReferencedAssemblies())
        {
            // A reference counts as already loaded by name alone, at any version.
            if (currentAssemblies.FirstOrDefault(a => DoAssemblyNamesMatch(reference, a.GetName(), false)) != null)
            {
                continue;
            }

            // Not loaded yet, look for it in our reference paths
            foreach (AssemblyResolverPath path in _referencePaths)
            {
                if (!path.Match.IsMatch(reference.FullName))
                {
                    continue;
                }

                string requestedPath = Path.Combine(path.Path, reference.Name + ".dll");
                if (!File.Exists(requestedPath))
                {
                    continue;
                }

                // Only the name is compared here, so whatever version sits in the folder is
                // preloaded; the first matching path wins.
                try
                {
                    AssemblyName loadedActiveAssName = AssemblyName.GetAssemblyName(requestedPath);
                    if (DoAssemblyNamesMatch(reference, loadedActiveAssName, false))
                    {
                        Assembly.Load(loadedActiveAssName);
                        break;
                    }
                }
                catch (BadImageFormatException)
                {
                    // Ignore the assembly not matching, let the next path be searched
                }
            }
        }
    }

    private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
    {
        AssemblyName requestedName = new AssemblyName(args.Name);

        return ResolveAssembly(requestedName);
    }

    /// <summary>
    /// Resolve an assembly using all reference paths available
    /// </summary>
    private Assembly ResolveAssembly(AssemblyName requestedName)
    {
        // Paths are tried in priority order, .dll before .exe, and the first acceptable file wins.
        foreach (AssemblyResolverPath resolverPath in _referencePaths)
        {
            if (!resolverPath.Match.IsMatch(requestedName.FullName))
            {
                continue;
            }

            String requestedPath = Path.Combine(resolverPath.Path, requestedName.Name + ".dll");

            // GetAssemblyName throws BadImageFormatException for files that are not managed
            // assemblies; such a file falls through to the next candidate.
            try
            {
                if (File.Exists(requestedPath))
                {
                    AssemblyName loadedActiveAssName = AssemblyName.GetAssemblyName(requestedPath);
                    // Version is checked only when the request carries one; a bare name accepts
                    // any version.
                    if (DoAssemblyNamesMatch(requestedName, loadedActiveAssName, requestedName.Version != null))
                    {
                        return Assembly.Load(loadedActiveAssName);
                    }
                }
            }
            catch (BadImageFormatException)
            {
                // Ignore the assembly not matching, let the next resolver look for it
            }

            requestedPath = Path.ChangeExtension(requestedPath, ".exe");
            try
            {       
                if (File.Exists(requestedPath))
                {
                    AssemblyName loadedActiveAssName = AssemblyName.GetAssemblyName(requestedPath);
                    if (DoAssemblyNamesMatch(requestedName, loadedActiveAssName, requestedName.Version != null))
                    {
                        return Assembly.Load(loadedActiveAssName);
                    }
                }
            }
            catch (BadImageFormatException)
            {
                // Ignore the assembly not matching, let the next resolver look for it
            }
        }

        // Fall back to the assemblies already loaded in the current domain
        foreach (Assembly assemblyInAppDomain in AppDomain.CurrentDomain.GetAssemblies())
        {
            // This fallback ignores version entirely.
            if (DoAssemblyNamesMatch(assemblyInAppDomain.GetName(), requestedName, false))
            {
                return assemblyInAppDomain;
            }
        }

        return null;
    }

    /// <summary>
    /// Used for reflection only loading of assemblies
    /// </summary>
    private Assembly CurrentDomain_ReflectionOnlyAssemblyResolve(object sender, ResolveEventArgs args)
    {
        AssemblyName requestedName = new AssemblyName(args.Name);

        foreach (AssemblyResolverPath resolverPath in _referencePaths)
        {
            if (resolverPath.Match.IsMatch(args.Name))
            {
                String requestedPath = Path.Combine(resolverPath.Path, requestedName.Name + ".dll");

                try
                {
                    // Reflection-only matching never checks versions.
                    if (File.Exists(requestedPath) && DoAssemblyNamesMatch(requestedName, AssemblyName.GetAssemblyName(requestedPath), false))
                    {
                        // Loads the exact file that was just matched.
                        return Assembly.ReflectionOnlyLoadFrom(requestedPath);
                    }
                }
                catch (BadImageFormatException)
                {
                }

                requestedPath = Path.ChangeExtension(requestedPath, ".exe");

                try
                {
                    if (File.Exists(requestedPath) && DoAssemblyNamesMatch(requestedName, AssemblyName.GetAssemblyName(requestedPath), false))
                    {
                        return Assembly.ReflectionOnlyLoadFrom(requestedPath);
                    }
                }
                catch (BadImageFormatException)
                {
                }
            }
        }

        foreach (Assembly assemblyInAppDomain in AppDomain.CurrentDomain.ReflectionOnlyGetAssemblies())
        {
            if (DoAssemblyNamesMatch(assemblyInAppDomain.GetName(), requestedName, false))
            {
                return assemblyInAppDomain;
            }
        }

        // Not found
        return Assembly.ReflectionOnlyLoad(args.Name);
    }

    public void Dispose()
    {
        AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;
        AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve -= CurrentDomain_ReflectionOnlyAssemblyResolve;
        AppDomain.CurrentDomain.TypeResolve -= CurrentDomain_TypeResolve;
        AppDomain.CurrentDomain.AssemblyLoad -= CurrentDomain_AssemblyLoad;
    }

    /// <summary>
    /// The name must match, ignoring case. Culture and architecture are compared only when both
    /// sides set them, and the key token only when the request sets one. With matchVersion and
    /// matchMajor, allowNewer accepts any version at least the requested one; otherwise majors must
    /// be equal and, with matchMinor, minors too.
    /// </summary>
    public bool DoAssemblyNamesMatch(AssemblyName requestedName, AssemblyName matchName, bool matchVersion, bool matchMajor = true, bool matchMinor = false)
    {
        if (requestedName == null)
        {
            throw new ArgumentNullException("requestedName");
        }
        if (matchName == null)
        {
            throw new ArgumentNullException("matchName");
        }

        // Names must always match
        if (!requestedName.Name.Equals(matchName.Name, StringComparison.InvariantCultureIgnoreCase))
        {
            return false;
        }

        // A missing culture on either side acts as a wildcard, as does architecture None.
        if (requestedName.CultureInfo != null && matchName.CultureInfo != null && requestedName.CultureInfo.Name != matchName.CultureInfo.Name)
        {
            return false;
        }

        if (requestedName.ProcessorArchitecture != ProcessorArchitecture.None && matchName.ProcessorArchitecture != ProcessorArchitecture.None && requestedName.ProcessorArchitecture != matchName.ProcessorArchitecture)
        {
            return false;
        }

        // A request without a token accepts any token.
        if (requestedName.GetPublicKeyToken() != null && !IsIdentical(requestedName.GetPublicKeyToken(), matchName.GetPublicKeyToken()))
        {
            return false;
        }

        if (matchVersion && matchMajor)
        {
            if (_allowNewer && matchName.Version >= requestedName.Version)
            {
                return true;
            }

            if (requestedName.Version.Major != matchName.Version.Major)
            {
                return false;
            }

            if(matchMinor && requestedName.Version.Minor != matchName.Version.Minor)
            {
                return false;
            }
        }
        else if (matchVersion)
        {
            // Without major matching, only an exact version passes, or a newer one when allowNewer
            // is set.
            if (_allowNewer && matchName.Version >= requestedName.Version)
            {
                return true;
            }

            if (requestedName.Version != matchName.Version)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// A null lease means an infinite lifetime, so a remote proxy to this resolver is never
    /// disconnected by lease expiry.
    /// </summary>
    public override object InitializeLifetimeService()
    {
        return null;
    }

    private static bool IsIdentical(byte[] array1, byte[] array2)
    {
        // Two null arrays count as identical; a single null does not.
        if (array1 != null || array2 != null)
        {
            if (array1 == null || array2 == null)
            {
                return false;
            }
            if (array1.Length != array2.Length)
            {
                return false;
            }
            for (int i = 0; i < array1.Length; i++)
            {
                if (!array1[i].Equals(array2[i]))
                {
                    return false;
                }
            }
        }
        return true;
    }
}
