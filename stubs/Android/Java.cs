// Stands in for the Android device's platform (Java.Lang, Java.Util, Java.IO bindings): only the
// members the app calls. Exiting ends this process, unless a test sets JavaSystem.AlSalir.
namespace Java.Lang
{
    public static class JavaSystem
    {
        /// <summary>Test hook: called with the exit status instead of ending the process.</summary>
        public static Action<int>? AlSalir { get; set; }

        public static void Exit(int status)
        {
            if (AlSalir != null)
                AlSalir(status);
            else
                Environment.Exit(status);
        }
    }

    public class SecurityException(string? message) : Exception(message) { }
}

namespace Java.Util
{
    public sealed class UUID(Guid valor)
    {
        public static UUID FromString(string name) => new(Guid.Parse(name));
        public override string ToString() => valor.ToString();
    }
}

namespace Java.IO
{
    public class File(string path)
    {
        public string AbsolutePath => Path.GetFullPath(path);
    }
}
