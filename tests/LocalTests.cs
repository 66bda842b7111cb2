/*
 * Checks, without the update service, how IsNewer compares versions and version strings, how the
 * installed-version file is created and read, and how the beta flag file is read. Every test works
 * on the LocalTestApp files in VersionControl.DirPath, and Dispose deletes both files after each
 * test. Parallel runs are disabled for the whole assembly, so these tests never overlap the
 * service tests, which use the same folder.
 */
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlveRen.Updater.Tests
{
    // The jobs that need no service: version comparison, the installed-version file and the beta flag.
    public class LocalTests : IDisposable
    {
        const string App = "LocalTestApp";
        /// <summary>
        /// The installed version lives in &lt;DirPath&gt;/&lt;app&gt;.version; the beta flag is the
        /// matching .beta file.
        /// </summary>
        static readonly string VersionFile = Path.Combine(VersionControl.DirPath, App + ".version");
        static readonly string BetaFile = Path.Combine(VersionControl.DirPath, App + ".beta");

        public void Dispose()
        {
            // File.Delete does not throw for a missing file, so tests that never create these
            // files still clean up.
            File.Delete(VersionFile);
            File.Delete(BetaFile);
        }

        [Fact]
        public void IsNewerIsTrueOnlyWhenTheSecondVersionIsNewer()
        {
            Assert.True(new Version("1.0.0.0").IsNewer(new Version("1.0.1.0")));
            Assert.False(new Version("1.0.1.0").IsNewer(new Version("1.0.0.0")));
            Assert.False(new Version("1.0.0.0").IsNewer(new Version("1.0.0.0")));
            // The string overload is expected to compare the same way as the Version one.
            Assert.True("1.2.0.0".IsNewer("1.3.0.0"));
            Assert.False("1.3.0.0".IsNewer("1.2.0.0"));
            // A null on either side gives false rather than throwing.
            Assert.False(((Version)null).IsNewer(new Version("1.0.0.0")));
            Assert.False(new Version("1.0.0.0").IsNewer(null));
        }

        [Fact]
        public void GetLocalVersionCreatesZeroWhenMissingAndReadsWhatSetLocalVersionWrites()
        {
            Assert.Equal(new Version("0.0.0.0"), VersionControl.GetLocalVersion(App));
            Assert.Equal("0.0.0.0", File.ReadAllText(VersionFile));
            VersionControl.SetLocalVersion(App, "2.3.4.5");
            Assert.Equal(new Version("2.3.4.5"), VersionControl.GetLocalVersion(App));
            // A version file that can be neither read nor written still gives 0.0.0.0.
            File.Delete(VersionFile);
            // A directory at the file's path makes both reading and writing it fail.
            Directory.CreateDirectory(VersionFile);
            try
            {
                Assert.Equal(new Version("0.0.0.0"), VersionControl.GetLocalVersion(App));
            }
            finally
            {
                // The directory must go before Dispose runs, because File.Delete on a directory
                // path throws.
                Directory.Delete(VersionFile);
            }
        }

        [Fact]
        public void OnlyExactlyOnePicksTheBetaChannel()
        {
            Assert.False(VersionControl.GetBetaMode(App));
            // Only the exact text "1" picks the beta channel; "0", "true" and "11" all leave it
            // off.
            foreach (var text in new[] { "0", "true", "11" })
            {
                File.WriteAllText(BetaFile, text);
                Assert.False(VersionControl.GetBetaMode(App));
            }
            File.WriteAllText(BetaFile, "1");
            Assert.True(VersionControl.GetBetaMode(App));
        }
    }
}
