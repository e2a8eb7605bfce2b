/*
 * Keeps a single application object, created once by a static field initializer, and hands back
 * that same instance each time the Application property is read.
 */
namespace mailsend.My
{
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("MyTemplate", "8.0.0.0")]
    [global::Microsoft.VisualBasic.CompilerServices.StandardModuleAttribute()]
    internal sealed class MyProject
    {
        private static readonly MyApplication m_AppObject = new MyApplication();

        internal static MyApplication Application
        {
            [global::System.Diagnostics.DebuggerHiddenAttribute()]
            get
            {
                return m_AppObject;
            }
        }
    }
}
