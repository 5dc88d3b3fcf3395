/*
 * Helpers for the tests. They find the project folder, make empty temporary folders, build a Main
 * form aimed at a chosen folder, and read or call private members by reflection. They also close
 * modal dialogs on a timer and start outside processes, including a Python server whose port is
 * read from its output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// The tests share the working folder and one display, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CongGDBHYT_V2.Tests
{
    static class TestSupport
    {
        public static string RepoRoot
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                // Walks up one parent at a time from the test binary folder. Trimming the trailing
                // '/' makes GetDirectoryName step up a level instead of only dropping the
                // separator.
                while (!File.Exists(Path.Combine(dir, "CongGDBHYT_V2.csproj")))
                    dir = Path.GetDirectoryName(dir.TrimEnd('/'));
                return dir;
            }
        }

        public static string NewFolder()
        {
            // The "N" format gives 32 hex digits with no hyphens, so each call makes a new folder.
            string dir = Path.Combine(Path.GetTempPath(), "ms01-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>A Main form whose program folder is the given one.</summary>
        public static Main NewMain(string folder = null)
        {
            // Keeps the new form from installing a Windows Forms synchronization context, so
            // awaits in tests are not posted to a message loop nobody runs.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            Main main = new Main();
            if (folder != null)
                Set(main, "Folder_Path", folder);
            return main;
        }

        public static T Get<T>(object target, string name)
        {
            // Looks at both public and non-public instance fields; an unknown name fails with a
            // NullReferenceException.
            FieldInfo f = target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            return (T)f.GetValue(target);
        }

        public static void Set(object target, string name, object value)
        {
            target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
        }

        public static object Call(object target, string name, params object[] args)
        {
            // Passing a Type calls a static method on it. Any other object calls an instance
            // method on its runtime type.
            Type type = target as Type ?? target.GetType();
            MethodInfo m = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            try
            {
                return m.Invoke(target is Type ? null : target, args);
            }
            catch (TargetInvocationException ex)
            {
                // Rethrows the inner exception so tests see the invoked method's own exception
                // type.
                throw ex.InnerException;
            }
        }

        /// <summary>Closes each message box as it is shown; Tag counts them.</summary>
        public static Timer CloseMessageBoxes()
        {
            // This timer ticks only while a message loop runs, such as the one inside a modal
            // MessageBox.Show.
            Timer timer = new Timer { Interval = 100, Tag = 0 };
            timer.Tick += (s, e) =>
            {
                // Copies the list first, because closing a form removes it from OpenForms.
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                {
                    f.Close();
                    // For example, two dialogs closed makes Tag 2.
                    timer.Tag = (int)timer.Tag + 1;
                }
            };
            timer.Start();
            return timer;
        }

        public static void Run(string program, string arguments)
        {
            Process p = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardError = true });
            // Reads the error stream to the end before waiting, so the child cannot stall on a
            // full pipe.
            p.StandardError.ReadToEnd();
            p.WaitForExit();
        }

        /// <summary>Starts a stand-in server (stubs/NAME/server.py) and returns it with its port.</summary>
        public static Process StartServer(string name, string argument, out int port)
        {
            Process p = Process.Start(new ProcessStartInfo("python3")
            {
                Arguments = "\"" + Path.Combine(RepoRoot, "stubs", name, "server.py") + "\" \"" + argument + "\" 0",
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            // A first line such as "port 43817" gives 43817; this blocks until the server prints
            // that line.
            port = int.Parse(p.StandardOutput.ReadLine().Split(' ')[1]);
            return p;
        }
    }
}
