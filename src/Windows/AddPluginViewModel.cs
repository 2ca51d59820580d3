/*
 * Backs a window for writing a new plugin. The constructor fills SelectedPlugin with a C# template
 * whose header carries a random ID, and gives the plugin the same Id. Running parses the current
 * code into a new PluginFile, then compiles and runs it against Hosts, and shows the resulting
 * error text in StatusMessage. ChangeReturnType rewrites the header and the MainMethod signature
 * in place, and SavePlugin writes the code to disk under the plugin's ID. The window copies the
 * editor text into SelectedPlugin.Code before each of these calls.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using System.Windows.Input;
using DrateZa.Helpers;
using DrateZa.Model;
using DrateZa.Parsers;

namespace DrateZa.Windows
{
    public class AddPluginViewModel : ObservableObject
    {
        public string _statusMessage = string.Empty;
        private PluginFile _selectedPlugin = new PluginFile();


        public AddPluginViewModel()
        {
            // Next's upper bound is exclusive, so the ID is a four-digit number from 1000 to 9999.
            int pluginId = new System.Random().Next(1000, 10000);
            // In this verbatim interpolated string, doubled braces become single braces and
            // doubled quotes become quote characters in the generated code.
            this.SelectedPlugin.Code = $@"/*
*This is an example plugin for MeldeVex. Every file starts with a header. Do not manually alter ID or Return type. These fields are controlled by MeldeVex.
*Name: Enter plugin name
*ID: {pluginId}
*Version: Enter plugin version
*Description: Enter plugin description
*Author: Enter plugin author
*Return type:String
*/ 
using System;
using System.Diagnostics;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using System.Net.Mail;
using DrateZa;
using DrateZa.Plugins; //For writing to Status Window, e.g. useful to write debug information

//Do not change namespace name. MeldeVex will always run the method named MainMethod in namespace Plugins in the class Plugin. 
namespace Plugins
{{
    public class Plugin
    {{
        //Do not manually change the method header. The return type can be changed by using the drop down menu. The other texts can not be changed
		public string MainMethod(List<Host> hosts)
        {{
            //Plugin starts here. Contact support@vendor.example if you have any questions.
            StatusWindow.WriteLine(""My plugin is started"");
            
            StatusWindow.WriteLine(""My plugin is finished"");
            return ""Hello World!"";
        }}
    }}
}}
";
            // Keeping Id equal to the header's ID makes SavePlugin's file name match the header.
            this.SelectedPlugin.Id = pluginId.ToString();
        }
        public string StatusMessage
        {
            get
            {
                return _statusMessage;
            }

            set
            {
                _statusMessage = value;
                this.RaisePropertyChanged(nameof(StatusMessage));
            }
        }
        public PluginFile SelectedPlugin
        {
            get
            {
                return _selectedPlugin;
            }

            set
            {
                _selectedPlugin = value;
                this.RaisePropertyChanged(nameof(SelectedPlugin));
            }
        }
        /// <summary>
        /// Nothing in this class assigns Hosts; whatever list the owner sets is handed to the
        /// plugin when it runs.
        /// </summary>
        public ObservableCollection<Host> Hosts { get; set; }


        public ICommand RunScriptCommand
        {
            get
            {
                // Each read builds a new RelayCommand, and it can always execute.
                return new RelayCommand(this.runScriptCommandExecute, this.runScriptCommandCanExecute);
            }
        }

        private void runScriptCommandExecute()
        {
            string error = string.Empty;
            // The parse replaces SelectedPlugin, so the code and Id are saved first. If parsing
            // returns null, the plugin is rebuilt from them and the typed code is not lost.
            string oldCode = this.SelectedPlugin.Code;
            string oldPluginId =  this.SelectedPlugin.Id;
            this.SelectedPlugin = PluginParser.ReadPluginFromText(this.SelectedPlugin.Code, string.Empty, out error);
            if(this.SelectedPlugin == null)
            {
                this.SelectedPlugin = new PluginFile();
                this.SelectedPlugin.Code = oldCode;
                this.SelectedPlugin.Id = oldPluginId;
            }
            else
            {
               PluginHandler ph = new PluginHandler();
                ph.CompileAndRunCode(this.SelectedPlugin, out error, this.Hosts);
            }
            
            // error holds the text from whichever call ran last, either the parse or the compile
            // and run. The setter notifies bindings.
            this.StatusMessage = error;
        }

        private bool runScriptCommandCanExecute()
        {
            return true;
        }

        /// <summary>
        /// Sets the plugin's return type and rewrites its code to match: the header's "Return type"
        /// line and MainMethod's declared type, fully named since the template has no using for
        /// ObservableCollection.
        /// </summary>
        public void ChangeReturnType(ReturnType returnType)
        {
            // For example, Void gives "void" and String gives "string"; any other value gives the
            // collection type.
            string typeName = returnType == ReturnType.Void ? "void" : returnType == ReturnType.String ? "string" : "System.Collections.ObjectModel.ObservableCollection<Host>";
            this.SelectedPlugin.ReturnType = returnType;
            // Only the first header line is replaced, up to the line end, using the enum's name.
            // For example, "*Return type:String" becomes "*Return type:Void".
            this.SelectedPlugin.Code = new Regex(@"\*Return type:[^\r\n]*").Replace(this.SelectedPlugin.Code, "*Return type:" + returnType, 1);
            // The lookarounds match only the word between "public" and "MainMethod(", so "public
            // string MainMethod(" becomes "public void MainMethod(". If nothing matches, the code
            // is left unchanged.
            this.SelectedPlugin.Code = new Regex(@"(?<=public\s+)\S+(?=\s+MainMethod\s*\()").Replace(this.SelectedPlugin.Code, typeName, 1);
        }

        /// <summary>
        /// Writes the plugin's code into the not active pre-hook folder as its ID's .cs file.
        /// </summary>
        public void SavePlugin()
        {
            // CreateDirectory does nothing if the folder already exists.
            System.IO.Directory.CreateDirectory(PluginHandler.CreateWordReportNotActivePreHooksFolder);
            // A file with the same ID is overwritten.
            System.IO.File.WriteAllText(System.IO.Path.Combine(PluginHandler.CreateWordReportNotActivePreHooksFolder, this.SelectedPlugin.Id + ".cs"), this.SelectedPlugin.Code);
        }
    }
}
