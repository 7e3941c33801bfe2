/*
 * Compiles one user program from SourceCode into a DLL under the programs folder, keeps the loaded
 * assembly and runs it through reflection. CSharpCompile or LoadAssembly supplies the assembly.
 * Setup, Run or TestRun then build one EasyIoT.Automation.ScriptingInstance on first use and hand
 * it the service from SetService and this container through SetHost. Setup and Run then invoke the
 * instance's Setup or Run method. Setting AppAssembly resets that instance, so the next call
 * builds a new one. Compile errors are kept as JSON in Errors and flagged by CodeOk.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Timers;
using System.Runtime.Serialization.Json;
using System.IO;
using Newtonsoft.Json;
using Microsoft.CSharp;
using System.CodeDom.Compiler;
using System.CodeDom;
using GenericDriver;
using EasyIoT.Data;

namespace EasyIoT.Automation
{
    [Serializable]
    public class ProgramContainer
    {
        private const int PROGRAM_OFFEST = 11;

        private EasyIoTService _easyIoTService;
        
        public int ProgramId { get; set; }
        public string Name { get; set; }
        public string CronExpression { get; set; }
        public string SourceCode { get; set; }
        public string Errors { get; set; }
        public bool CodeOk { get; set; }
        public bool Enabled { get; set; }
        public string LastOccurrence { get; set; }
        public string NextOccurrence { get; set; }

        /// <summary>
        /// The path is derived from ProgramId on each read: ProgramId 7 gives programs/7.dll under
        /// the application base directory. Changing ProgramId therefore changes where the DLL is
        /// written, read and deleted.
        /// </summary>
        internal string AssemblyFile
        {
            get
            {
                string filePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "programs");
                filePath = System.IO.Path.Combine(filePath, ProgramId + ".dll");
                return filePath;
            }
        }

        /// <summary>
        /// Non-null once createAppInstance has built the instance, and that is what makes later
        /// calls reuse assembly, methodSetup and methodRun.
        /// </summary>
        private AppDomain programDomain;
        private Type assemblyType;
        private object assembly;
        private MethodInfo methodSetup;
        private MethodInfo methodRun;

        /// <summary>
        /// Stop sets this to null, and nothing else in this class reads or sets it.
        /// </summary>
        internal System.Func<object, GenericDriver.Module, GenericDriver.DriverPropertyChangedData, bool> ModuleChangedHandler = null;

        private Assembly appAssembly;
        internal Assembly AppAssembly {
            get { return appAssembly; }
            set
            {
                // This runs only when an instance exists. An unload failure is swallowed,
                // programDomain goes back to null so the next createAppInstance makes a new
                // instance, and deleting the DLL at AssemblyFile is attempted.
                if (programDomain != null) 
                {
                    try { AppDomain.Unload(programDomain); }
                    catch { }
                    programDomain = null;
                    try { System.IO.File.Delete(AssemblyFile); }
                    catch { }
                }
                appAssembly = value; 
            }
        }

        public ProgramContainer()
        {
            appAssembly = null;
            programDomain = null;
            CodeOk = true;
            SourceCode = "";
            LastOccurrence = "-";
            NextOccurrence = "-";
        }

        /// <summary>
        /// Must be called before the first Setup, Run or TestRun, because createAppInstance passes
        /// this service to the program's SetHost only once.
        /// </summary>
        public void SetService(EasyIoTService EasyIoTService)
        {
            _easyIoTService = EasyIoTService;
        }

        public List<ProgramError> CSharpCompile()
        {
            List<ProgramError> result = new List<ProgramError>();
            // Clears the instance before compiling, so when AppAssembly is set after the compile
            // programDomain is already null and the freshly moved file is not deleted.
            AppAssembly = null;

            if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(AssemblyFile)))
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(AssemblyFile));
            }

            // Compiles into a uniquely named file first, so the existing DLL stays in place until
            // the compile has finished.
            string atTemp = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "programs");
            atTemp = System.IO.Path.Combine(atTemp, Guid.NewGuid().ToString() + ".dll");
            CompilerResults results = CSharpCodeGenerator.CompileScript(this.SourceCode, atTemp);
            try
            {
                // The previous DLL is removed whatever the compile outcome, so after a failed
                // compile LoadAssembly finds no file and returns false.
                if (System.IO.File.Exists(AssemblyFile))
                {
                    System.IO.File.Delete(AssemblyFile);
                }
                if (results.Errors.Count == 0)
                {
                    System.IO.File.Move(atTemp, AssemblyFile);
                    CodeOk = true;
                }
            }
            catch (Exception ee)
            {
                results.Errors.Add(new CompilerError(ProgramId.ToString(), 0, 0, "-1", ee.Message));
            }

            if (results.Errors.Count == 0)
            {
                AppAssembly = results.CompiledAssembly;
            }
            else
            {
                // CodeOk is set true only after a successful move and false here, so it reflects
                // the latest compile.
                CodeOk = false;
                foreach (CompilerError err in results.Errors)
                {
                    result.Add(new ProgramError { Line = err.Line - PROGRAM_OFFEST, Column = err.Column, ErrorMessage = err.ErrorText, ErrorNumber = err.ErrorNumber });
                }
            }

            // Errors holds the same list as JSON; a clean compile stores an empty array.
            Errors = JsonConvert.SerializeObject(result);

            return result;
        }

        internal bool LoadAssembly()
        {
            bool result = false;
            try
            {
                // Loading from the bytes, not the path, means the loaded assembly does not hold
                // the file open. The field is set directly rather than through the setter, so an
                // existing instance is not reset.
                appAssembly = System.Reflection.Assembly.Load(System.IO.File.ReadAllBytes(AssemblyFile));
                result = true;
            }
            catch (Exception) { }

            // Any failure, such as a missing file, yields false and leaves appAssembly unchanged.
            return result;
        }

        private bool createAppInstance()
        {
            bool result = true;

            // The body runs only while programDomain is null; later calls return true without
            // touching the instance.
            if (programDomain == null)
            {
                programDomain = AppDomain.CurrentDomain;
                
                // The compiled code must define this exact type with a parameterless constructor
                // and a SetHost method; otherwise these lines throw to the caller, outside the try
                // blocks.
                assemblyType = appAssembly.GetType("EasyIoT.Automation.ScriptingInstance");
                assembly = Activator.CreateInstance(assemblyType);
                MethodInfo method = assemblyType.GetMethod("SetHost");
                try
                {
                    // If SetHost throws, this call only returns false; the instance is kept and
                    // programDomain stays set.
                    method.Invoke(assembly, new Object[] { _easyIoTService, this });
                }
                catch (Exception e1)
                {
                    result = false;
                    Console.WriteLine(ProgramId.ToString() + e1.Message + "Exception.StackTrace" + e1.StackTrace);
                }

                // GetMethod returns null when the method is absent, so these catches only cover a
                // lookup that throws, such as an ambiguous overload. Either way, Setup and Run
                // skip a null method.
                try 
                {
                    methodSetup = assemblyType.GetMethod("Setup");
                }
                catch 
                {
                    methodSetup = null;
                }

                try
                {
                    methodRun = assemblyType.GetMethod("Run");
                }
                catch
                {
                    methodRun = null;
                }
            }

            return result;
        }

        /// <summary>
        /// Builds the instance and calls SetHost without invoking Setup or Run; the result is
        /// ignored.
        /// </summary>
        public void TestRun()
        {
            if (AppAssembly != null)
            {
                createAppInstance();   
            }
        }

        public void Setup()
        {
            if (appAssembly != null)
            {
                bool ok = createAppInstance();

                // Invoked with no arguments, so the program's Setup must take none. Anything it
                // throws reaches the caller wrapped in a TargetInvocationException.
                if (methodSetup != null && ok)
                {
                    methodSetup.Invoke(assembly, null);
                }
            }
        }

        public void Run()
        {
            if (appAssembly != null)
            {
                bool ok = createAppInstance();

                if (methodRun != null && ok)
                {
                    // Each call reuses the one instance, so state kept in its fields carries over
                    // between runs.
                    methodRun.Invoke(assembly, null);
                }
            }
        }

        public void Stop()
        {
            // Leaves the loaded assembly and instance in place, so a later Run still works.
            ModuleChangedHandler = null;
        }
    }
}
