using System.CodeDom.Compiler;

namespace EasyIoT.Automation
{
    // SKELETON: to be written.
    public static class CSharpCodeGenerator
    {
        public static CompilerResults CompileScript(string source, string outputPath) { return new CompilerResults(new TempFileCollection()); }
    }
}
