// Stand-in for Chilkat's Global class (the Chilkat .NET library is not served here), and the
// licence state that every component of this stand-in checks. Without a purchased code the
// library stays locked: UnlockStatus is 0 and UnlockBundle/UnlockComponent answer false, so the
// mail calls fail as those of a component that was not unlocked. Only a test can switch that
// (UnlockedForTests is internal, visible to VN.Tests alone); no key is held or checked here.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("VN.Tests")]

namespace Chilkat
{
    public class Global
    {
        internal const string NotUnlockedText = "The component is not unlocked: call UnlockBundle or UnlockComponent with a purchased unlock code first.";

        private static readonly object sync = new object();
        private static bool unlockedForTests;
        private static bool bundleUnlocked;

        /// <summary>
        /// Set by a test's own call to let the unlock calls succeed. Setting it false locks the
        /// process again (also undoing an earlier UnlockBundle).
        /// </summary>
        internal static bool UnlockedForTests
        {
            get { lock (sync) { return unlockedForTests; } }
            set { lock (sync) { unlockedForTests = value; if (!value) bundleUnlocked = false; } }
        }

        /// <summary>True after a successful UnlockBundle in this process.</summary>
        internal static bool BundleUnlocked
        {
            get { lock (sync) { return bundleUnlocked; } }
        }

        /// <summary>0 while locked, 2 after a successful UnlockBundle (process-wide).</summary>
        public int UnlockStatus
        {
            get { return BundleUnlocked ? 2 : 0; }
        }

        /// <summary>Unlocks every component of the process; false (locked) whatever the code.</summary>
        public bool UnlockBundle(string unlockCode)
        {
            lock (sync)
            {
                if (unlockedForTests)
                {
                    bundleUnlocked = true;
                }
            }
            return BundleUnlocked;
        }

        /// <summary>The answer of a component's UnlockComponent: false (locked) whatever the code.</summary>
        internal static bool UnlockComponent(string unlockCode)
        {
            return UnlockedForTests;
        }
    }
}
