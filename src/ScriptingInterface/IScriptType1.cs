/*
 * Declares a contract for scripts that map an integer argument to a string result.
 */
using System.Windows.Forms;
using System.Data.Odbc;
using FlexCel.Core;

namespace ScriptingInterface {
    public interface IScriptType1 {
        string RunScript(int value);
        string RunScriptX(int value);
    }
}
