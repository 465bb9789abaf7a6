/*
 * Checks that InstallationStore persists its folder and preview choice for new stores and keeps
 * them when a folder is rejected.
 */
using System;
using System.IO;
using Xunit;

namespace Jarvis.Launcher.Tests;

public sealed class SettingsTests : TestFolder
{
    [Fact]
    public void SavedSettingsAreReadByANewStoreAndARejectedFolderKeepsThem()
    {
        var folder = Path.Combine(Root, "Jarvis");
        var first = new InstallationStore();
        first.SetDirectory(Path.Combine(Root, "Other"));
        first.SetDirectory(folder);
        first.SavePreviews(true);
        // Only the last saved value, false, must survive.
        first.SavePreviews(false);

        var second = new InstallationStore();
        Assert.Equal(folder, second.DirectoryPath);
        Assert.False(second.IncludePreviews);
        Assert.Throws<ArgumentException>(() => second.SetDirectory(Path.GetPathRoot(folder)!));
        // A further store shows that the rejected root was never saved.
        Assert.Equal(folder, new InstallationStore().DirectoryPath);
    }
}
