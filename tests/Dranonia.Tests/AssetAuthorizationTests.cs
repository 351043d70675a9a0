/*
 * Checks IsAuthorizedLocalFile: an existing file is accepted when its path, or its file URI, is
 * listed in either of the two lists, while unlisted, missing, remote or blank inputs are refused.
 */
namespace Dranonia.Tests;

public sealed class AssetAuthorizationTests
{
    [Fact]
    public void SelectedLocalFileIsAuthorized()
    {
        using var file = new TempFile("png", ".png");

        Assert.True(AgentAssetAuthorizationPolicy.IsAuthorizedLocalFile(file.Path, [file.Path], []));
        Assert.True(AgentAssetAuthorizationPolicy.IsAuthorizedLocalFile(new Uri(file.Path).AbsoluteUri, [], [file.Path]));
    }

    [Fact]
    public void UnlistedMissingOrRemoteFilesAreRefused()
    {
        using var file = new TempFile("png", ".png");
        using var other = new TempFile("png", ".png");

        // A whitespace entry authorizes nothing; the last case shows a blank path with a null
        // second list returns false instead of throwing.
        Assert.False(AgentAssetAuthorizationPolicy.IsAuthorizedLocalFile(file.Path, [other.Path], [" "]));
        Assert.False(AgentAssetAuthorizationPolicy.IsAuthorizedLocalFile(file.Path + ".gone", [file.Path + ".gone"], []));
        Assert.False(AgentAssetAuthorizationPolicy.IsAuthorizedLocalFile("https://example.invalid/a.png", ["https://example.invalid/a.png"], []));
        Assert.False(AgentAssetAuthorizationPolicy.IsAuthorizedLocalFile(" ", [file.Path], null!));
    }
}
