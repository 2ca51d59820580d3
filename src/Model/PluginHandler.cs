/*
 * Turns plugin source files into running code: the four loaders read a hook folder through
 * loadPlugins, and CompileAndRunCode compiles one plugin in memory with Roslyn against the
 * framework and this program, loads it, calls its MainMethod on a copy of the hosts and folds
 * status text, errors and return values into its outputs. Nothing is cached, so each run compiles
 * again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Emit;
using DrateZa.Helpers;
using DrateZa.Parsers;
using DrateZa.Plugins;

namespace DrateZa.Model
{
    /// <summary>
    /// Loads the Word report's hook plugins from their folders and compiles and runs a plugin.
    /// Each hook list is one folder under LocalApplicationData\MeldeVex\JalvaTor\plugins.
    /// </summary>
    public class PluginHandler
    {
        public static readonly string PluginsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MeldeVex", "JalvaTor", "plugins");
        public static readonly string CreateWordReportActivePreHooksFolder = Path.Combine(PluginsFolder, "CreateWordReportActivePreHooks");
        public static readonly string CreateWordReportNotActivePreHooksFolder = Path.Combine(PluginsFolder, "CreateWordReportNotActivePreHooks");
        public static readonly string CreateWordReportActivePostHooksFolder = Path.Combine(PluginsFolder, "CreateWordReportActivePostHooks");
        public static readonly string CreateWordReportNotActivePostHooksFolder = Path.Combine(PluginsFolder, "CreateWordReportNotActivePostHooks");

        /// <summary>
        /// Each loader rereads its folder on every call and returns a new list.
        /// </summary>
        public IEnumerable<PluginFile> LoadCreateWordReportActivePreHooksPlugins()
        {
            return loadPlugins(CreateWordReportActivePreHooksFolder);
        }

        public IEnumerable<PluginFile> LoadCreateWordReportNotActivePreHookPlugins()
        {
            return loadPlugins(CreateWordReportNotActivePreHooksFolder);
        }

        public IEnumerable<PluginFile> LoadCreateWordReportActivePostHooksPlugins()
        {
            return loadPlugins(CreateWordReportActivePostHooksFolder);
        }

        public IEnumerable<PluginFile> LoadCreateWordReportNotActivePostHookPlugins()
        {
            return loadPlugins(CreateWordReportNotActivePostHooksFolder);
        }

        /// <summary>
        /// Compiles the plugin's code and runs Plugins.Plugin.MainMethod on the hosts. error gets
        /// the compiler's errors with their line numbers, or the run's exception, or else what the
        /// plugin wrote to StatusWindow and what a String plugin returned. Returns the hosts that
        /// an ObservableCollection plugin returned, else null.
        /// </summary>
        public ObservableCollection<Host> CompileAndRunCode(PluginFile plugin, out string error, ObservableCollection<Host> hosts)
        {
            error = string.Empty;
            try
            {
                // A fresh assembly name per compile keeps repeated runs of the same plugin from
                // clashing with assemblies already loaded.
                CSharpCompilation compilation = CSharpCompilation.Create("Plugin" + Guid.NewGuid().ToString("N"),
                    new[] { CSharpSyntaxTree.ParseText(plugin.Code) },
                    references(),
                    new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
                using (MemoryStream assemblyStream = new MemoryStream())
                {
                    EmitResult emitResult = compilation.Emit(assemblyStream);
                    if (!emitResult.Success)
                    {
                        error = string.Join(Environment.NewLine, emitResult.Diagnostics
                            .Where(d => d.Severity == DiagnosticSeverity.Error)
                            .Select(d => "Line " + (d.Location.GetLineSpan().StartLinePosition.Line + 1) + ": " + d.GetMessage()));
                        return null;
                    }
                    // With throwOnError set, GetType throws when the code defines no
                    // Plugins.Plugin, and the outer catch turns that into error.
                    Type pluginType = Assembly.Load(assemblyStream.ToArray()).GetType("Plugins.Plugin", true);
                    // Text taken here is dropped, so the text taken after the run is only what the
                    // plugin wrote.
                    StatusWindow.TakeText();
                    object result;
                    try
                    {
                        // The plugin gets a List copy of the hosts, or an empty list for null, so
                        // adding or removing items leaves the caller's collection alone; a missing
                        // MainMethod ends in the outer catch.
                        result = pluginType.GetMethod("MainMethod").Invoke(Activator.CreateInstance(pluginType), new object[] { (hosts ?? new ObservableCollection<Host>()).ToList() });
                    }
                    catch (TargetInvocationException ex)
                    {
                        // Invoke wraps the plugin's exception, so the inner exception gives the
                        // message, and status text written before the failure stays in front.
                        error = StatusWindow.TakeText() + "Error running plugin: " + ex.InnerException.Message;
                        Log.log.Error(ex.InnerException.ToString());
                        return null;
                    }
                    error = StatusWindow.TakeText();
                    if (plugin.ReturnType == ReturnType.String)
                    {
                        // Concatenation turns the result into text, and a null result adds
                        // nothing.
                        error += result;
                    }
                    IEnumerable<Host> returnedHosts = result as IEnumerable<Host>;
                    // Any IEnumerable<Host>, such as a List, is accepted and copied into a new
                    // collection; other results, or another return type, give null.
                    return (plugin.ReturnType == ReturnType.ObservableCollection && returnedHosts != null) ? new ObservableCollection<Host>(returnedHosts) : null;
                }
            }
            catch (Exception ex)
            {
                Log.log.Error(ex.ToString());
                error = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// The framework's assemblies and this program, so that Host and StatusWindow resolve.
        /// </summary>
        private static IEnumerable<MetadataReference> references()
        {
            // The runtime's list of framework assembly paths, split on the platform separator, so
            // the plugin can use any framework type.
            List<string> paths = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(Path.PathSeparator).ToList();
            paths.Add(typeof(Host).Assembly.Location);
            // Distinct drops the program's own path when the list already holds it.
            return paths.Where(p => p.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || p == typeof(Host).Assembly.Location)
                .Distinct().Select(p => MetadataReference.CreateFromFile(p));
        }

        /// <summary>
        /// The plugins in one folder, created when missing; files that do not parse are left out.
        /// </summary>
        private static IEnumerable<PluginFile> loadPlugins(string folder)
        {
            Directory.CreateDirectory(folder);
            // Sorting by path fixes the order of the list, and ToList reads every file now rather
            // than on each enumeration.
            return Directory.GetFiles(folder, "*.cs").OrderBy(f => f).Select(PluginParser.ReadPluginFromFile).Where(p => p != null).ToList();
        }
    }
}
