using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace SynoRel
{
    internal static class Program
    {
        /// <summary>
        /// From --data-dir= (the guard is started with it), otherwise %LOCALAPPDATA%\SynoRel.
        /// </summary>
        internal static string DataDir { get; set; }

        /// <summary>
        /// The assembly version in three parts, e.g. "1.0.0".
        /// </summary>
        internal static string Version { get { return typeof(Program).Assembly.GetName().Version.ToString(3); } }

        [STAThread]
        private static void Main(string[] args)
        {
            // On the package build, WebView2's assembly rides inside the exe. GameForm's fields name
            // its types, so the guard needs it as soon as it logs.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveEmbedded;
            const string dataDirArg = "--data-dir=";
            string dir = args.LastOrDefault(a => a.StartsWith(dataDirArg, StringComparison.OrdinalIgnoreCase));
            DataDir = dir != null && dir.Length > dataDirArg.Length
                ? dir.Substring(dataDirArg.Length)
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SynoRel");
            Directory.CreateDirectory(DataDir);
            if (args.Any(a => string.Equals(a, "--guard", StringComparison.OrdinalIgnoreCase)))
            {
                Guard.Run();
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            RunGame(LaunchOptions.Parse(args));
        }

        /// <summary>
        /// Kept apart from Main so that WebView2's assembly is only asked for once ResolveEmbedded is
        /// in place.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RunGame(LaunchOptions opt)
        {
            Application.Run(new GameForm(opt));
        }

        private static Assembly ResolveEmbedded(object sender, ResolveEventArgs e)
        {
            string name = new AssemblyName(e.Name).Name + ".dll";
            using (Stream s = typeof(Program).Assembly.GetManifestResourceStream(name))
            {
                if (s == null) return null;
                var b = new byte[s.Length];
                s.Read(b, 0, b.Length);
                return Assembly.Load(b);
            }
        }
    }
}
