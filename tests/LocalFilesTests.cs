using System.IO;
using RemoteControl.Shared;
using Xunit;

namespace RemoteControl.Setup.Tests;

public sealed class LocalFilesTests
{
    [Fact]
    public void OversizedFilesAndPathsThroughALinkAreRefused()
    {
        var folder = Directory.CreateTempSubdirectory("local-files-").FullName;
        try
        {
            var real = Directory.CreateDirectory(Path.Combine(folder, "real")).FullName;
            var file = Path.Combine(real, "policy.json");
            File.WriteAllBytes(file, new byte[17]);
            Assert.Equal(17, LocalFiles.ReadBytes(file, 17).Length);
            Assert.Throws<InvalidDataException>(() => LocalFiles.ReadBytes(file, 16));

            var link = Path.Combine(folder, "link");
            Directory.CreateSymbolicLink(link, real);
            Assert.Throws<InvalidDataException>(() => LocalFiles.ReadBytes(Path.Combine(link, "policy.json"), 17));
            Assert.Throws<InvalidDataException>(() => LocalFiles.NoLinks(Path.Combine(link, "missing.json")));
            LocalFiles.NoLinks(Path.Combine(real, "missing.json"));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
