using System;
using System.CodeDom.Compiler;
using System.IO;
using Microsoft.CSharp;

namespace EasyIoT.Automation
{
    /// <summary>
    /// Compiles the source of a user program as the body of ScriptingInstance, a ProgramBase.
    /// </summary>
    public static class CSharpCodeGenerator
    {
        /// <summary>
        /// Eleven lines, the ProgramContainer offset, come before the first line of the source.
        /// </summary>
        private const string HEADER =
            "using System;\n" +
            "using System.Collections.Generic;\n" +
            "using System.Linq;\n" +
            "using System.Text;\n" +
            "using System.Threading;\n" +
            "using GenericDriver;\n" +
            "using EasyIoT.Automation.Helper;\n" +
            "namespace EasyIoT.Automation\n" +
            "{\n" +
            "public class ScriptingInstance : ProgramBase\n" +
            "{\n";

        private const string FOOTER = "\n}\n}\n";

        /// <summary>
        /// Compiles in memory; the assembly is also written to outputPath, which stays free to be
        /// moved. Warnings are not reported, so Errors holds only real errors.
        /// </summary>
        public static CompilerResults CompileScript(string source, string outputPath)
        {
            CompilerParameters parameters = new CompilerParameters();
            parameters.GenerateInMemory = true;
            parameters.GenerateExecutable = false;
            parameters.OutputAssembly = outputPath;
            parameters.WarningLevel = 0;
            parameters.TreatWarningsAsErrors = false;
            parameters.ReferencedAssemblies.Add("System.dll");
            parameters.ReferencedAssemblies.Add("System.Core.dll");
            parameters.ReferencedAssemblies.Add("System.Xml.dll");
            parameters.ReferencedAssemblies.Add(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EasyIoT.exe"));
            parameters.ReferencedAssemblies.Add(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GenericDriver.dll"));

            CompilerResults results;
            using (CSharpCodeProvider provider = new CSharpCodeProvider())
            {
                results = provider.CompileAssemblyFromSource(parameters, HEADER + source + FOOTER);
            }

            for (int i = results.Errors.Count - 1; i >= 0; i--)
            {
                if (results.Errors[i].IsWarning)
                {
                    results.Errors.RemoveAt(i);
                }
            }

            return results;
        }
    }
}
