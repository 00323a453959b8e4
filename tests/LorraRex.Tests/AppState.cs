using System.Runtime.CompilerServices;
using LorraRex.Data;
using LorraRex.DB;
using Xunit;

// The program keeps its signed-in user and database in singletons: its tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorraRex.Tests
{
    static class AppState
    {
        [ModuleInitializer]
        internal static void KeepDataInTemp()
        {
            // The per-user data folder (LocalApplicationData) and the settings go under a temporary folder
            string home = Path.Combine(Path.GetTempPath(), "lorrarex-tests-" + Environment.ProcessId);
            foreach (string name in new[] { "XDG_DATA_HOME", "XDG_CONFIG_HOME" })
            {
                Environment.SetEnvironmentVariable(name, Directory.CreateDirectory(Path.Combine(home, name)).FullName);
            }
        }

        // Signs in a new account with a fresh database, as the program does after login
        public static DBManager SignIn(string prefix)
        {
            DBManager.CloseDB();
            DataManager.GetInstance().SetAccount(prefix + Guid.NewGuid().ToString("N"));
            return DBManager.GetInstance();
        }

        // Reads until done holds or ten seconds have passed (work the program hands to other threads)
        public static async Task<T> Eventually<T>(Func<T> read, Func<T, bool> done)
        {
            T value = read();
            for (int i = 0; i < 100 && !done(value); i++)
            {
                await Task.Delay(100);
                value = read();
            }
            return value;
        }
    }
}
