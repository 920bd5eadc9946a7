/*
 * Compiles C# script source in memory with CodeDom and runs a named method on a public type of the
 * result. GetAssembly caches assemblies by the name taken from the first "namespace" in the
 * source, so source reusing that name gets the cached assembly without recompiling. Compiler
 * messages of the latest compilation are kept in two string properties. One ExecuteMethod overload
 * creates a new instance per call, while the other keeps one instance per type so its fields
 * persist between calls.
 */
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Reflection;

using Microsoft.CSharp;

namespace ScriptingEngine
{
    public class ScriptingEngine
    {
        // compiled script assemblies
        private List<Assembly> m_Assemblies = new List<Assembly>();
        // instances of the script types, by assembly-qualified type name
        private Dictionary<string, object> m_Types = new Dictionary<string, object>();

        public ScriptingEngine() {}

        /// <summary>
        /// Reset to "" at each compilation, so after a cache hit they still hold the previous
        /// compilation's messages.
        /// </summary>
        public string CompilationScriptErrors { get; set; }
        public string CompilationScriptWarnings { get; set; }

        // collect the compiler errors and warnings
        private void GetMessages(CompilerErrorCollection errors)
        {
            // Errors and warnings go to separate properties, joined with CRLF; the == "" test
            // relies on CompileCode having reset them first.
            for (int i = 0; i < errors.Count; i++)
            {
                CompilerError error = errors[i];
                if (!error.IsWarning)
                    CompilationScriptErrors = CompilationScriptErrors + (CompilationScriptErrors == "" ? error.ErrorText : "\r\n" + error.ErrorText);
                else
                    CompilationScriptWarnings = CompilationScriptWarnings + (CompilationScriptWarnings == "" ? error.ErrorText : "\r\n" + error.ErrorText);
            }
        }

        // the assembly is named after the namespace of the script code
        private string GetAssemblyName(string code)
        {
            // Takes the trimmed text between the first "namespace" and the next '{'; source
            // without the word gives "".
            string assName = "";
            string nsKeyword = "namespace";
            int pos = code.IndexOf(nsKeyword);
            if (pos >= 0)
            {
                pos += nsKeyword.Length;
                int bracePos = code.IndexOf('{', pos);
                assName = code.Substring(pos, bracePos - pos).Trim();
            }
            return assName;
        }

        private int GetAssemblyIdx(string assName)
        {
            for (int i = 0; i < m_Assemblies.Count; i++)
                if (string.Equals(m_Assemblies[i].GetName().Name, assName, StringComparison.InvariantCultureIgnoreCase))
                    return i;
            return -1;
        }

        // return the already compiled assembly of the code, else compile it
        public Assembly GetAssembly(string code)
        {
            // A failed compilation returns null and is not cached, so the same source is compiled
            // again on the next call.
            int idx = GetAssemblyIdx(GetAssemblyName(code));
            if (idx >= 0)
                return m_Assemblies[idx];

            Assembly assembly = CompileCode(code);
            if (assembly != null)
                m_Assemblies.Add(assembly);
            return assembly;
        }

        private Assembly CompileCode(string code)
        {
            CompilationScriptErrors = "";
            CompilationScriptWarnings = "";

            CSharpCodeProvider provider = new CSharpCodeProvider();
            CompilerParameters parameters = new CompilerParameters();
            parameters.GenerateExecutable = false;
            parameters.GenerateInMemory = true;
            // The output name is the namespace name, which is what GetAssemblyIdx later compares
            // against.
            parameters.OutputAssembly = GetAssemblyName(code);
            parameters.ReferencedAssemblies.Add("System.dll");
            parameters.ReferencedAssemblies.Add("System.Data.dll");
            parameters.ReferencedAssemblies.Add("System.Xml.dll");
            parameters.ReferencedAssemblies.Add("System.Core.dll");
            parameters.ReferencedAssemblies.Add("System.Windows.Forms.dll");
            parameters.ReferencedAssemblies.Add(ILStandardLIB.ilStandardLIB.ApplicationFolder + "\\GenerateXlsIntfc.dll");

            CompilerResults results = provider.CompileAssemblyFromSource(parameters, new string[] { code });
            GetMessages(results.Errors);
            // Warnings alone do not prevent the compiled assembly from being returned.
            if (!results.Errors.HasErrors)
                return results.CompiledAssembly;
            return null;
        }

        // execute the method on a new instance of the first type that has it
        public bool ExecuteMethod(Assembly ass, string methodName, object param, ref object returnVal)
        {
            // A fresh instance of the type is created on each call, so any state is lost between
            // calls.
            foreach (Type type in ass.GetExportedTypes())
            {
                // GetMethod by name finds only public methods; the first non-abstract exported
                // type that has one is used.
                MethodInfo method = type.GetMethod(methodName);
                if (method != null && !type.IsAbstract)
                {
                    object instance = Activator.CreateInstance(type);
                    // True means the method ran, with its result in returnVal; a false return
                    // leaves returnVal unchanged.
                    returnVal = method.Invoke(instance, new object[] { param });
                    return true;
                }
            }
            return false;
        }

        // execute the method keeping the instances of the types between the calls
        public object ExecuteMethod(Assembly ass, string methodName, object param)
        {
            foreach (Type type in ass.GetExportedTypes())
            {
                MethodInfo method = type.GetMethod(methodName);
                if (method == null || type.IsAbstract)
                    continue;
                object instance;
                // Instances are keyed by assembly-qualified type name and live as long as this
                // engine, so a script's fields keep their values across callbacks.
                if (m_Types.ContainsKey(type.AssemblyQualifiedName))
                    instance = m_Types[type.AssemblyQualifiedName];
                else
                {
                    instance = Activator.CreateInstance(type);
                    m_Types.Add(type.AssemblyQualifiedName, instance);
                }
                return method.Invoke(instance, new object[] { param });
            }
            // This null cannot be told apart from a method that ran and returned null.
            return null;
        }
    }
}
