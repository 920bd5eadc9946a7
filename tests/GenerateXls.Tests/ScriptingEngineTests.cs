/*
 * Checks ScriptingEngine's caching and call paths: GetAssembly returns the first compiled assembly
 * again for a repeated namespace, and ExecuteMethod keeps state across its plain calls.
 */
using System.Reflection;
using Xunit;

namespace GenerateXls.Tests
{
    public class ScriptingEngineTests
    {
        private const string Counter = "namespace Counting { public class C { private int n; public object Next(object p) { return ++n + (string)p; } } }";

        /// <summary>
        /// xUnit creates a new instance for each test, so the current directory is set to H.Dir
        /// before every test.
        /// </summary>
        public ScriptingEngineTests()
        {
            System.IO.Directory.SetCurrentDirectory(H.Dir);
        }

        [Fact]
        public void CompilesOncePerNamespaceAndKeepsOneInstanceForStatefulCalls()
        {
            ScriptingEngine.ScriptingEngine se = new ScriptingEngine.ScriptingEngine();
            Assembly a = se.GetAssembly(Counter);
            // The same namespace gives back the first assembly even though the body changed, while
            // a source without that namespace yields a different one.
            Assert.Same(a, se.GetAssembly(Counter.Replace("++n", "n--")));
            Assert.NotSame(a, se.GetAssembly("public class N { }"));
            object r = null;
            Assert.True(se.ExecuteMethod(a, "Next", "x", ref r));
            Assert.True(se.ExecuteMethod(a, "Next", "x", ref r));
            // Both ref calls yield 1x, while the plain overload counts 1y then 2y, and a new
            // namespace starts again at 1z. A missing method returns false rather than throwing.
            Assert.Equal("1x", r);
            Assert.False(se.ExecuteMethod(a, "Missing", "x", ref r));
            Assert.Equal("1y", se.ExecuteMethod(a, "Next", "y"));
            Assert.Equal("2y", se.ExecuteMethod(a, "Next", "y"));
            Assert.Equal("1z", se.ExecuteMethod(se.GetAssembly(Counter.Replace("Counting", "Other")), "Next", "z"));
        }
    }
}
