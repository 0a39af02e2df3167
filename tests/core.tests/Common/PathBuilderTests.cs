using Common;
using Communication.Interfaces;
using Xunit;

namespace core.tests.Common;

public class PathBuilderTests
{
    [Fact]
    public void RequestPathSplitsIntoNames()
    {
        var path = new HttpVirtualPath("/dav/a//b/");

        Assert.Equal(new[] { "dav", "a", "b" }, path.Path);
        Assert.True(path.HasTrailingPathSeparator);
    }

    [Fact]
    public void NamesJoinAndCombine()
    {
        Assert.Equal(new[] { "x", "y" }, PathBuilder.Parse("\\x\\y"));
        Assert.Equal("/", PathBuilder.Parse("/").ToRootedPath());
        Assert.Equal("a/b", PathBuilder.Parse("a/b/").ToPath());
        Assert.Equal(new[] { "a", "b" }, PathBuilder.GetContainerPathElements(new[] { "a", "b", "c" }, 1));

        Assert.Equal("/x", PathBuilder.Combine("/", "x"));
        Assert.Equal("/Publications/x", PathBuilder.Combine("/Publications", "x"));
        Assert.Equal("https://h/base/a%20b/c", PathBuilder.CombineURL("https://h/base/", "a b/c", true));
    }
}
