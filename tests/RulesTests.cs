/*
 * Checks, one test per rule, the building blocks the update jobs rely on: version ordering,
 * relative-path safety, size and digest checks on a package, the allowed origins for package
 * downloads, the resolved channel settings, zip extraction, and which files a launcher package may
 * hold. Each test calls the library directly with small inputs and asserts a pass, a refusal or a
 * thrown exception.
 */
using System;
using System.IO;
using System.IO.Compression;
using LanviRel.Updater;
using Xunit;

namespace LanviRel.Tests
{
    /// <summary>The rules the update jobs rest on, one group of cases a rule.</summary>
    public class RulesTests
    {
        [Fact]
        public void VersionsOrderByNumberAndNullOrdersBelow()
        {
            // Parts compare as numbers, not text: 1.10.0 is above 1.9.0, and 2.0.0 is below 10.0.0
            // although "2" sorts after "1" as text.
            Assert.True(ReleaseVersion.Parse("1.10.0").CompareTo(ReleaseVersion.Parse("1.9.0")) > 0);
            Assert.True(ReleaseVersion.Parse("2.0.0").CompareTo(ReleaseVersion.Parse("10.0.0")) < 0);
            Assert.Equal(0, ReleaseVersion.Parse("1.2.3").CompareTo(ReleaseVersion.Parse("1.2.3")));
            // Any parsed version is above null, so a missing version orders below every real one.
            Assert.True(ReleaseVersion.Parse("0.0.0").CompareTo(null) > 0);
            Assert.Equal("1.10.0", ReleaseVersion.Parse("1.10.0").ToString());
            ReleaseVersion ignored;
            // Two parts, a negative part and null all fail to parse.
            Assert.False(ReleaseVersion.TryParse("1.2", out ignored));
            Assert.False(ReleaseVersion.TryParse("1.2.-3", out ignored));
            Assert.False(ReleaseVersion.TryParse(null, out ignored));
        }

        [Fact]
        public void SafePathRefusesTraversalRootsDrivesAndSiblings()
        {
            string reason;
            // Refused forms: climbing out with "..", a leading separator, a path starting with a
            // double backslash, a drive-relative "C:x.exe", and the empty string; backslash
            // separators inside a relative path are accepted.
            Assert.False(SafePath.IsSafeRelative("saves/../../Windows/x.dll", out reason));
            Assert.False(SafePath.IsSafeRelative("..\\x", out reason));
            Assert.False(SafePath.IsSafeRelative("/etc/passwd", out reason));
            Assert.False(SafePath.IsSafeRelative("\\server\\share", out reason));
            Assert.False(SafePath.IsSafeRelative("C:x.exe", out reason));
            Assert.False(SafePath.IsSafeRelative("", out reason));
            Assert.True(SafePath.IsSafeRelative("bin\\Game.exe", out reason));

            string client = Path.Combine(Path.GetTempPath(), "client");
            Assert.Equal(Path.Combine(client, "bin", "Game.exe"), SafePath.ResolveWithin(client, "bin\\Game.exe"));
            // "../client2" is refused although "client2" begins with the text "client", so
            // containment is judged by directory and not by string prefix; "." is refused because
            // it names the root itself.
            Assert.Throws<UnsafePathException>(() => SafePath.ResolveWithin(client, "../client2/Game.exe"));
            Assert.Throws<UnsafePathException>(() => SafePath.ResolveWithin(client, "."));
        }

        [Fact]
        public void VerifierRefusesAWrongSizeAndAWrongDigest()
        {
            string file = Path.GetTempFileName();
            try
            {
                File.WriteAllText(file, "abc");
                string sha = "BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD";
                // The call passes with size 3 and this digest, and each failing call changes only
                // one of the two, so a wrong size and a wrong digest are each refused on their
                // own.
                PackageVerifier.VerifyOrThrow(file, 3, sha);
                Assert.Throws<PackageIntegrityException>(() => PackageVerifier.VerifyOrThrow(file, 4, sha));
                Assert.Throws<PackageIntegrityException>(() => PackageVerifier.VerifyOrThrow(file, 3, new string('0', 64)));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void OriginPolicyKeepsPackagesOnTheManifestOrigin()
        {
            string refusal;
            // Allowed: the manifest's scheme, host and port, plus any listed extra host; plain
            // http, another port and an unlisted host are refused, and the refusal text is set
            // when refused.
            PackageOriginPolicy policy = PackageOriginPolicy.SameOriginAs("https://updates.host.test/updates/prod/latest", new[] { "cdn.host.test" });
            Assert.True(policy.IsAllowed(new Uri("https://updates.host.test/packages/a.zip"), out refusal));
            Assert.True(policy.IsAllowed(new Uri("https://cdn.host.test/a.zip"), out refusal));
            Assert.False(policy.IsAllowed(new Uri("http://updates.host.test/packages/a.zip"), out refusal));
            Assert.False(policy.IsAllowed(new Uri("https://updates.host.test:8443/packages/a.zip"), out refusal));
            Assert.False(policy.IsAllowed(new Uri("https://elsewhere.test/a.zip"), out refusal));
            Assert.NotNull(refusal);
            // The local-development policy accepts file URIs but still refuses other schemes such
            // as ftp.
            Assert.True(PackageOriginPolicy.LocalDevelopment().IsAllowed(new Uri("file:///tmp/a.zip"), out refusal));
            Assert.False(PackageOriginPolicy.LocalDevelopment().IsAllowed(new Uri("ftp://host.test/a.zip"), out refusal));
        }

        [Fact]
        public void ResolveUsesTheCompiledEndpointsAndTiesPackagesToTheirOrigin()
        {
            // With the temp folder as root, Resolve gives the Prod channel, puts the launcher
            // manifest on the manifest's host, and builds a policy that accepts packages on that
            // origin but refuses the file URIs the local-development policy allows.
            ChannelSettings settings = ChannelSettings.Resolve(Path.GetTempPath());
            Uri manifest = new Uri(settings.ManifestUrl);
            string refusal;
            Assert.Equal(Channel.Prod, settings.Channel);
            Assert.Equal(manifest.Host, new Uri(settings.LauncherManifestUrl).Host);
            Assert.True(settings.BuildPackagePolicy().IsAllowed(new Uri(manifest, "/packages/a.zip"), out refusal));
            Assert.False(settings.BuildPackagePolicy().IsAllowed(new Uri("file:///tmp/a.zip"), out refusal));
        }

        [Fact]
        public void ExtractionRefusesAnEntryThatClimbsOut()
        {
            string dir = Support.NewDirectory();
            try
            {
                string zip = Path.Combine(dir, "evil.zip");
                // The archive holds one entry named "../escaped.txt"; extraction must throw and
                // leave neither the target directory nor a file beside it, so a refused archive
                // leaves nothing behind.
                using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                    archive.CreateEntry("../escaped.txt");
                string target = Path.Combine(dir, "out");
                Assert.Throws<ArchiveException>(() => ArchiveExtractor.ExtractToNewDirectory(zip, target, null));
                Assert.False(Directory.Exists(target));
                Assert.False(File.Exists(Path.Combine(dir, "escaped.txt")));
            }
            finally
            {
                Support.DeleteQuietly(dir);
            }
        }

        [Fact]
        public void ALauncherPackageHoldsOnlyItsOwnBareFiles()
        {
            string dir = Support.NewDirectory();
            try
            {
                foreach (string name in LauncherOwnership.BaselineFiles)
                    File.WriteAllText(Path.Combine(dir, name), name);
                // With all baseline files present the candidate list holds three; an extra unknown
                // file or a missing helper each make ReadCandidateFiles throw.
                Assert.Equal(3, LauncherOwnership.ReadCandidateFiles(dir).Count);
                File.WriteAllText(Path.Combine(dir, "notes.txt"), "");
                Assert.Throws<LauncherUpdateException>(() => LauncherOwnership.ReadCandidateFiles(dir));
                File.Delete(Path.Combine(dir, "notes.txt"));
                File.Delete(Path.Combine(dir, LauncherOwnership.HelperFileName));
                Assert.Throws<LauncherUpdateException>(() => LauncherOwnership.ReadCandidateFiles(dir));
            }
            finally
            {
                Support.DeleteQuietly(dir);
            }
        }
    }
}
