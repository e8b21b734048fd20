using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

public sealed class FileWorkspaceTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "mirevio-workspace-" + Guid.NewGuid().ToString("N"));
    private readonly SupportDesktop.SessionFileWorkspace workspace;

    public FileWorkspaceTests()
    {
        Directory.CreateDirectory(root);
        workspace = new SupportDesktop.SessionFileWorkspace(root, CancellationToken.None);
    }

    public void Dispose()
    {
        workspace.Dispose();
        Directory.Delete(root, true);
    }

    private Dictionary<string, object> Run(params object[] pairs)
    {
        var job = new Dictionary<string, object>();
        for (int i = 0; i < pairs.Length; i += 2) job[(string)pairs[i]] = pairs[i + 1];
        return workspace.Execute(job);
    }

    private static string Digest(byte[] bytes)
    {
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }

    private Exception Upload(string path, byte[] bytes, string digest)
    {
        string id = Guid.NewGuid().ToString("D");
        return Record.Exception(() =>
        {
            Run("operation", "upload-start", "path", path, "uploadId", id, "size", (long)bytes.Length, "sha256", digest);
            Run("operation", "upload-chunk", "uploadId", id, "offset", 0L, "data", Convert.ToBase64String(bytes));
            Run("operation", "upload-commit", "uploadId", id);
        });
    }

    [Theory]
    [InlineData("../outside")]
    [InlineData("inner/../../outside")]
    [InlineData("/etc")]
    [InlineData("inner\\..\\..")]
    [InlineData(".MireVio-Recycle")]
    public void PathsLeavingTheApprovedFolderAreRefused(string path)
    {
        Directory.CreateDirectory(Path.Combine(root, "inner"));
        Assert.IsType<IOException>(Record.Exception(() => Run("operation", "list", "path", path)));
    }

    [Fact]
    public void UploadIsSavedOnlyWhenItsDigestMatches()
    {
        byte[] content = System.Text.Encoding.UTF8.GetBytes("support notes");
        Assert.Null(Upload("notes.txt", content, Digest(content)));
        Assert.Equal(content, File.ReadAllBytes(Path.Combine(root, "notes.txt")));

        Exception tampered = Upload("other.txt", content, Digest(new byte[] { 1, 2, 3 }));
        Assert.Equal("File verification failed.", tampered.Message);
        Assert.Equal(new[] { "notes.txt" }, Directory.GetFileSystemEntries(root).Select(Path.GetFileName));
    }

    [Fact]
    public void UploadNeverOverwritesAnExistingFile()
    {
        File.WriteAllText(Path.Combine(root, "report.txt"), "original");
        byte[] content = { 9, 9, 9 };
        Exception refused = Upload("report.txt", content, Digest(content));
        Assert.Contains("uploads never overwrite", refused.Message);
        Assert.Equal("original", File.ReadAllText(Path.Combine(root, "report.txt")));
    }

    [Fact]
    public void RecycledItemStaysRecoverableInsideTheFolder()
    {
        Directory.CreateDirectory(Path.Combine(root, "logs"));
        File.WriteAllText(Path.Combine(root, "logs", "app.log"), "keep me");
        Run("operation", "delete", "path", "logs");

        Assert.False(Directory.Exists(Path.Combine(root, "logs")));
        string recycled = Directory.GetFiles(Path.Combine(root, ".MireVio-Recycle"), "app.log", SearchOption.AllDirectories).Single();
        Assert.Equal("keep me", File.ReadAllText(recycled));
        Assert.Empty((IEnumerable<object>)Run("operation", "list", "path", "")["entries"]);
    }

    [Theory]
    [InlineData("copy", "photos/copy")]
    [InlineData("move", "photos/inner/deeper")]
    public void CopyAndMoveRefuseOverlappingFolders(string operation, string destination)
    {
        Directory.CreateDirectory(Path.Combine(root, "photos", "inner"));
        Exception refused = Record.Exception(() => Run("operation", operation, "path", "photos", "destination", destination));
        Assert.Equal("Source and destination folders must not overlap.", refused.Message);
        Assert.True(Directory.Exists(Path.Combine(root, "photos", "inner")));
    }

    [Fact]
    public void CopyAndMoveWorkBetweenSeparateFolders()
    {
        Directory.CreateDirectory(Path.Combine(root, "a"));
        File.WriteAllText(Path.Combine(root, "a", "f.txt"), "x");
        Run("operation", "copy", "path", "a", "destination", "b");
        Run("operation", "move", "path", "a/f.txt", "destination", "moved.txt");
        Assert.Equal("x", File.ReadAllText(Path.Combine(root, "b", "f.txt")));
        Assert.Equal("x", File.ReadAllText(Path.Combine(root, "moved.txt")));
        Assert.False(File.Exists(Path.Combine(root, "a", "f.txt")));
    }
}
