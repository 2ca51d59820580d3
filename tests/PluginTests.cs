/*
 * Tests the plugin subsystem: running the add-plugin template from its view model, reading plugin
 * headers from text, compiling and running plugin code against a host list, and activating a
 * pre-hook plugin from the Word report page. Each test builds its hosts with hosts(), so no test
 * sees another's changes. The activation test writes a real file into the handler's not-active
 * pre-hooks folder. It removes the file from both folders in finally, so the folders are left as
 * they were whether the move happened or not.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using DrateZa;
using DrateZa.Helpers;
using DrateZa.Model;
using DrateZa.Pages;
using DrateZa.Parsers;
using DrateZa.Windows;
using Xunit;

namespace JalvaTor.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// A new collection on every call, with two hosts, "alpha" and "beta"; the filter on "beta"
        /// in the second test therefore yields exactly one host.
        /// </summary>
        private static ObservableCollection<Host> hosts()
        {
            return new ObservableCollection<Host> { new Host { Host_name = "alpha" }, new Host { Host_name = "beta" } };
        }

        [Fact]
        public void TheAddPluginTemplateRunsAndWhatItWritesAndReturnsIsShown()
        {
            AddPluginViewModel addPluginViewModel = new AddPluginViewModel { Hosts = hosts() };

            // The asserts expect the start and finish messages and the returned "Hello World!" all
            // in StatusMessage, so a run puts both the plugin's output and its return value there.
            addPluginViewModel.RunScriptCommand.Execute(null);

            Assert.Equal(ReturnType.String, addPluginViewModel.SelectedPlugin.ReturnType);
            Assert.Contains("My plugin is started", addPluginViewModel.StatusMessage);
            Assert.Contains("My plugin is finished", addPluginViewModel.StatusMessage);
            Assert.Contains("Hello World!", addPluginViewModel.StatusMessage);
        }

        [Fact]
        public void ChoosingTheObservableCollectionTypeGivesATemplateThatRunsAsThatType()
        {
            AddPluginViewModel addPluginViewModel = new AddPluginViewModel();

            addPluginViewModel.ChangeReturnType(ReturnType.ObservableCollection);
            // Replace makes no change if the template's return line differs from this literal. The
            // new return statement uses the method's hosts parameter, so the expected result is
            // the "beta" host alone.
            string code = addPluginViewModel.SelectedPlugin.Code.Replace("return \"Hello World!\";", "return new System.Collections.ObjectModel.ObservableCollection<Host>(hosts.Where(h => h.Host_name == \"beta\"));");
            PluginFile plugin = PluginParser.ReadPluginFromText(code, "", out string parseError);
            ObservableCollection<Host> result = new PluginHandler().CompileAndRunCode(plugin, out string error, hosts());

            Assert.Equal(ReturnType.ObservableCollection, plugin.ReturnType);
            // Only the absence of "Line" is checked, because compile errors begin with "Line n:",
            // as the next test shows.
            Assert.DoesNotContain("Line", error);
            Assert.Equal(new[] { "beta" }, result.Select(h => h.Host_name));
        }

        [Fact]
        public void AHeaderValueIsTheTextAfterItsLabelWhereverTheLabelStandsOnTheLine()
        {
            // Each header line differs: one is indented, one uses "//" instead of "*", and two
            // have no star. Version and Author have nothing after the label, so both are expected
            // to read as "".
            PluginFile plugin = PluginParser.ReadPluginFromText("/*\n    *Name: Indented name\n// ID: 4712\n*Version:\nAuthor:\n*Return type:Void\n*/", "", out string error);

            Assert.Equal(new[] { "Indented name", "4712", "", "" }, new[] { plugin.Name, plugin.Id, plugin.Version, plugin.Author });
        }

        [Fact]
        public void ACompileErrorIsGivenWithItsLineAndARunErrorWithItsMessage()
        {
            PluginFile broken = new PluginFile { ReturnType = ReturnType.Void, Code = "namespace Plugins\n{\n    public class Plugin\n    {\n        public void MainMethod(System.Collections.Generic.List<DrateZa.Host> hosts) { int x = }\n    }\n}" };
            PluginFile throwing = new PluginFile { ReturnType = ReturnType.Void, Code = "namespace Plugins { public class Plugin { public void MainMethod(System.Collections.Generic.List<DrateZa.Host> hosts) { throw new System.InvalidOperationException(\"no hosts today\"); } } }" };

            // A failed compile returns null rather than throwing; the message comes back through
            // the out parameter.
            Assert.Null(new PluginHandler().CompileAndRunCode(broken, out string compileError, hosts()));
            // The result is not needed; only the exception's message in runError is checked.
            new PluginHandler().CompileAndRunCode(throwing, out string runError, hosts());

            Assert.StartsWith("Line 5:", compileError);
            Assert.Contains("no hosts today", runError);
        }

        [Fact]
        public void ActivatingAPluginOnTheReportPageMovesItsFileIntoTheActiveFolderThatTheListsAreReadFrom()
        {
            string pluginPath = Path.Combine(PluginHandler.CreateWordReportNotActivePreHooksFolder, "TestPlugin4711.cs");
            string activePath = Path.Combine(PluginHandler.CreateWordReportActivePreHooksFolder, "TestPlugin4711.cs");
            Directory.CreateDirectory(PluginHandler.CreateWordReportNotActivePreHooksFolder);
            File.WriteAllText(pluginPath, "/*\n*Name: Pre hook test\n*ID: 4711\n*Return type:Void\n*/");
            try
            {
                ReportWordPageViewModel reportWordPageViewModel = new ReportWordPageViewModel();
                // Single throws unless exactly one not-active pre-hook has ID "4711", so no other
                // plugin in that folder may use this ID.
                reportWordPageViewModel.SelectedCreateWordReportPreHookNotActivePlugin = reportWordPageViewModel.CreateWordReportNotActivePreHooks.Single(p => p.Id == "4711");

                reportWordPageViewModel.MakeSelectedCreateWordReportPreHookActiveCommand.Execute(null);

                PluginHandler pluginHandler = new PluginHandler();
                // A fresh PluginHandler reads the folders again, so these asserts check where the
                // file is on disk, not the view model's lists.
                Assert.Contains(pluginHandler.LoadCreateWordReportActivePreHooksPlugins(), p => p.Id == "4711" && p.Name == "Pre hook test");
                Assert.DoesNotContain(pluginHandler.LoadCreateWordReportNotActivePreHookPlugins(), p => p.Id == "4711");
            }
            finally
            {
                // File.Delete does not throw for a missing file, so both paths can be deleted
                // whichever folder holds the file.
                File.Delete(pluginPath);
                File.Delete(activePath);
            }
        }
    }
}
