/*
 * Each test instance creates its own folder tree named after a random host, holding three share
 * folders and a loose file, and Dispose deletes the whole tree. The tests check four NetShare
 * operations against it: listing shares with the last enumeration message, listing an absent
 * server, connecting with wrong and right passwords, and asking for an unmapped drive's remote
 * name.
 */
using System;
using System.IO;
using Xunit;

namespace LanTester.Tests;

/// <summary>Runs against the stand-in in stubs/, where \\host\share is the folder /host/share.</summary>
public class NetShareTests : IDisposable
{
    /// <summary>
    /// Twelve hex digits of a new GUID keep the folders of concurrent test instances apart.
    /// </summary>
    readonly string _host = "lantester-" + Guid.NewGuid().ToString("N").Substring(0, 12);

    public NetShareTests()
    {
        foreach (string share in new[] { "data", "Backup", "admin$" })
            Directory.CreateDirectory("/" + _host + "/" + share);
        // A plain file beside the share folders, which the listing in the first test must leave
        // out.
        File.WriteAllText("/" + _host + "/notes.txt", "not a share");
    }

    public void Dispose() => Directory.Delete("/" + _host, true);

    [Fact]
    public void ListsTheDiskSharesWithoutTheSpecialOnes()
    {
        // Only the two ordinary folders are expected, so admin$ is dropped as well as the file.
        Assert.Equal(new[] { "Backup", "data" }, NetShare.ListShares(@"\\" + _host));
        Assert.Equal("", NetShare.LastEnumMessage);
    }

    [Fact]
    public void AServerThatIsNotThereGivesNoSharesAndAReason()
    {
        Assert.Empty(NetShare.ListShares(@"\\" + _host + "-gone"));
        Assert.NotEqual("", NetShare.LastEnumMessage);
    }

    [Fact]
    public void SignInNeedsTheRightPassword()
    {
        // The expected credentials come from these variables; Connect returns null on success and
        // something non-null on failure.
        Environment.SetEnvironmentVariable("WINNET_USER", "tester");
        Environment.SetEnvironmentVariable("WINNET_PASSWORD", "secret");
        string share = @"\\" + _host + @"\data\sub";

        Assert.NotNull(NetShare.Connect(share, "tester", "wrong"));
        Assert.Null(NetShare.Connect(share, "tester", "secret"));
        // Undoes the successful connection before the folders are deleted.
        NetShare.Disconnect(share);
    }

    [Fact]
    public void AnUnmappedDriveHasNoRemoteName()
    {
        Assert.Null(NetShare.GetRemoteName("Q:"));
    }
}
