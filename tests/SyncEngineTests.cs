/*
 * Runs the engine on real temporary folders as the window's Sync Now does: each sync mode, the
 * overwrite rules, excluded folders, two-way deletions into _Trash and their safety check, Stop
 * Sync during a copy, and the path checks made before anything is touched.
 */
using EasySyncFiles.Models;
using EasySyncFiles.Services;
using Xunit;

namespace EasySyncFiles.Tests;

public class SyncEngineTests
{
    [Fact]
    public void Dir1ToDir2_CopiesNewFilesWithTheirTimesIntoAMissingFolderAndKeepsNothingBack()
    {
        using var one = new TempFolder();
        using var two = new TempFolder();
        one.Write("a.txt", "a", Engine.OldTime);
        one.Write("sub/deep/b.txt", "b");

        var (result, log) = Engine.Run(new AppSettings { Directory1 = one.Root, Directory2 = two.PathOf("new"), Mode = SyncMode.Dir1ToDir2 });

        Assert.Equal(2, result.Copied);
        Assert.Equal("b", two.Read("new/sub/deep/b.txt"));
        Assert.Equal(Engine.OldTime, File.GetLastWriteTimeUtc(two.PathOf("new/a.txt")));
        Assert.Contains(log, line => line.Contains("[COPIED #1 → #2] sub/deep/b.txt"));
    }

    [Fact]
    public void Dir2ToDir1_CopiesIntoDirectory1AndKeepsItsExtraFiles()
    {
        using var one = new TempFolder();
        using var two = new TempFolder();
        one.Write("extra.txt", "x");
        two.Write("sub/b.txt", "b");

        var (result, _) = Engine.Run(new AppSettings { Directory1 = one.Root, Directory2 = two.Root, Mode = SyncMode.Dir2ToDir1 });

        Assert.Equal(1, result.Copied);
        Assert.Equal("b", one.Read("sub/b.txt"));
        Assert.True(one.Has("extra.txt"));
        Assert.False(two.Has("extra.txt"));
    }

    [Theory]
    [InlineData(false, true, 10, "new", 1)]
    [InlineData(false, true, -10, "old", 0)]
    [InlineData(true, true, -10, "new", 1)]
    [InlineData(false, false, 10, "old", 0)]
    public void OneWay_OverwriteRulesDecideWhetherAnExistingFileIsReplaced(bool alwaysOverwrite, bool onlyNewer, int sourceNewerBySeconds, string expected, int updated)
    {
        using var one = new TempFolder();
        using var two = new TempFolder();
        one.Write("f.txt", "new", Engine.OldTime.AddSeconds(sourceNewerBySeconds));
        two.Write("f.txt", "old", Engine.OldTime);

        var (result, _) = Engine.Run(new AppSettings { Directory1 = one.Root, Directory2 = two.Root, AlwaysOverwrite = alwaysOverwrite, OnlyOverwriteNewer = onlyNewer });

        Assert.Equal(expected, two.Read("f.txt"));
        Assert.Equal(updated, result.Updated);
        Assert.Equal(1 - updated, result.Skipped);
    }

    [Fact]
    public void ExcludedFolders_SkipTheFolderAndEverythingBelowItInAnyCase()
    {
        using var one = new TempFolder();
        using var two = new TempFolder();
        one.Write("Skip/s.txt", "s");
        one.Write("skipper/k.txt", "k");
        one.Write("a/b/deep/c.txt", "c");
        one.Write("a/z.txt", "z");

        var (result, _) = Engine.Run(new AppSettings { Directory1 = one.Root, Directory2 = two.Root, ExcludedFolders = " skip , a\\b/ " });

        Assert.Equal(2, result.Copied);
        Assert.True(two.Has("skipper/k.txt"));
        Assert.True(two.Has("a/z.txt"));
        Assert.False(two.Has("Skip/s.txt"));
        Assert.False(two.Has("a/b/deep/c.txt"));
    }

    [Fact]
    public void Bidirectional_MergesFirstThenMovesAFileDeletedInDirectory2ToTrashInDirectory1()
    {
        using var one = new TempFolder();
        using var two = new TempFolder();
        var settings = new AppSettings { Directory1 = one.Root, Directory2 = two.Root, Mode = SyncMode.Bidirectional };
        try
        {
            one.Write("only1.txt", "1");
            one.Write("both.txt", "old", Engine.OldTime);
            two.Write("sub/only2.txt", "2");
            two.Write("both.txt", "newer", Engine.OldTime.AddMinutes(5));

            var (first, _) = Engine.Run(settings);
            Assert.Equal((2, 1), (first.Copied, first.Updated));
            Assert.Equal("2", one.Read("sub/only2.txt"));
            Assert.Equal("1", two.Read("only1.txt"));
            Assert.Equal("newer", one.Read("both.txt"));
            Assert.True(SyncEngine.HasBidirectionalMemory(one.Root, two.Root));

            File.Delete(two.PathOf("sub/only2.txt"));
            var (second, log) = Engine.Run(settings);
            Assert.Equal(1, second.Deleted);
            Assert.False(one.Has("sub/only2.txt"));
            Assert.Equal("2", one.Read("_Trash/sub/only2.txt"));
            Assert.Contains(log, line => line.Contains("[DELETED IN #1 → _Trash] sub/only2.txt"));

            // The trash folder is not synced to the other side on later runs.
            var (third, _) = Engine.Run(settings);
            Assert.Equal((0, 0), (third.Copied, third.Deleted));
            Assert.False(Directory.Exists(two.PathOf("_Trash")));
        }
        finally
        {
            File.Delete(SyncEngine.GetMemoryFilePath(one.Root, two.Root));
        }
    }

    [Fact]
    public void Bidirectional_AFileThatFailedToCopyOnTheFirstRunIsNotTakenAsDeletedLater()
    {
        using var one = new TempFolder();
        using var two = new TempFolder();
        var settings = new AppSettings { Directory1 = one.Root, Directory2 = two.Root, Mode = SyncMode.Bidirectional };
        try
        {
            // "clash" is a file in #1 and a folder in #2, so neither copy can be made.
            one.Write("clash", "mine");
            two.Write("clash/inner.txt", "theirs");

            var (first, _) = Engine.Run(settings);
            Assert.Equal(2, first.Errors);

            var (second, _) = Engine.Run(settings);
            Assert.Equal(0, second.Deleted);
            Assert.Equal("mine", one.Read("clash"));
        }
        finally
        {
            File.Delete(SyncEngine.GetMemoryFilePath(one.Root, two.Root));
        }
    }

    [Fact]
    public void Bidirectional_SkipsDeletionsWhenMoreThanHalfOfTheRememberedFilesVanish()
    {
        using var one = new TempFolder();
        using var two = new TempFolder();
        var settings = new AppSettings { Directory1 = one.Root, Directory2 = two.Root, Mode = SyncMode.Bidirectional };
        try
        {
            for (int i = 0; i < 12; i++) one.Write($"f{i}.txt", "x");
            Engine.Run(settings);
            for (int i = 0; i < 7; i++) File.Delete(two.PathOf($"f{i}.txt"));

            var (result, log) = Engine.Run(settings);

            Assert.Equal(0, result.Deleted);
            Assert.True(one.Has("f0.txt"));
            Assert.Contains(log, line => line.Contains("Deletions disabled for safety"));
        }
        finally
        {
            File.Delete(SyncEngine.GetMemoryFilePath(one.Root, two.Root));
        }
    }

    [Fact]
    public void StopDuringALargeCopy_EndsTheRunAsCancelledAndLeavesNoPartialFile()
    {
        using var one = new TempFolder();
        using var two = new TempFolder();
        File.WriteAllBytes(one.PathOf("big.bin"), new byte[8 * 1024 * 1024]);
        using var cts = new CancellationTokenSource();
        var filePercents = new List<double>();

        var (result, _) = Engine.Run(new AppSettings { Directory1 = one.Root, Directory2 = two.Root }, cts.Token, info =>
        {
            filePercents.Add(info.FilePercent);
            if (info.FilePercent > 0 && info.FilePercent < 100) cts.Cancel();
        });

        Assert.True(result.Cancelled);
        Assert.Contains(filePercents, pct => pct > 0 && pct < 100);
        Assert.Empty(Directory.GetFiles(two.Root, "*", SearchOption.AllDirectories));
    }

    [Theory]
    [InlineData("", "/tmp/b")]
    [InlineData("/tmp/Same/", "/tmp/same")]
    public void MissingOrSamePaths_AreRefusedBeforeAnythingIsCopied(string dir1, string dir2)
    {
        var ex = Assert.ThrowsAny<InvalidOperationException>(() => Engine.Run(new AppSettings { Directory1 = dir1, Directory2 = dir2 }));
        Assert.Contains("Directory #", ex.Message);
    }
}
