/*
 * Once at game start, looks for a flag file; only if it exists, creates a persistent object that
 * carries the test driver and passes it the flag's path.
 */
using System.IO;
using UnityEngine;

namespace KerbinFauna
{
    // Test mode: with GameData/KerbinFauna/kftest.flag present, a test driver is started
    // that lives across scenes.
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public class FaunaTestBoot : MonoBehaviour
    {
        void Awake()
        {
            string flag = Path.Combine(KSPUtil.ApplicationRootPath, "GameData/KerbinFauna/kftest.flag");
            if (File.Exists(flag))
            {
                var go = new GameObject("KF_TestDriver");
                DontDestroyOnLoad(go);
                go.AddComponent<FaunaTestDriver>().flag = flag;
            }
            // The boot component removes itself either way.
            Destroy(this);
        }
    }
}
