/*
 * Runs the test session mode end to end in a temporary game folder. Folder deletes any copy left
 * by an earlier run, so each test starts with no folder. The first test runs one scene and checks
 * its summary file, the DONE marker and the save. The second gives no output folder and expects
 * the boot component to log an ArgumentNullException, quit and write no save.
 */
using System.IO;
using KerbinFauna.Example;
using UnityEngine;
using Xunit;

namespace KerbinFauna.Tests
{
    public class SessionTests
    {
        static string Folder(string name)
        {
            string game = Path.Combine(Path.GetTempPath(), "kerbinfauna-test-" + name);
            if (Directory.Exists(game)) Directory.Delete(game, true);
            return game;
        }

        [Fact]
        public void OneSceneEndsInASummaryAndDone()
        {
            string game = Folder("session"), outDir = Path.Combine(game, "out");
            Host.Session(game, outDir, "ocean");
            string summary = File.ReadAllText(Path.Combine(outDir, "summary.txt"));
            Assert.Contains("== ocean: lumenfin habitat", summary);
            Assert.Contains("lumenfin herd", summary);
            Assert.Contains("  motion: ", summary);
            Assert.True(File.Exists(Path.Combine(outDir, "DONE")));
            Assert.True(File.Exists(Path.Combine(game, "saves", "kf_test", "persistent.sfs")));
        }

        [Fact]
        public void AFlagWithoutOutDirFails()
        {
            string game = Folder("nodir");
            Host.GameFolder(game, null, "ocean");
            var log = new StringWriter();
            TextWriter was = UnityEngine.Debug.Out;
            // The log is captured in a StringWriter. Debug.Out is restored in finally so later
            // tests log normally even if Run throws.
            UnityEngine.Debug.Out = log;
            try
            {
                new GameObject("boot").AddComponent<FaunaTestBoot>();   // as the game's Instantly step does
                Host.Run(5);
            }
            finally { UnityEngine.Debug.Out = was; }
            Assert.True(Application.QuitCalled);
            Assert.Contains("[ERR] [KF Test] System.ArgumentNullException", log.ToString());
            Assert.False(Directory.Exists(Path.Combine(game, "saves")));
        }
    }
}
