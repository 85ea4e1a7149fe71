using Xunit;

namespace FireDB.Tests;

public class ShellJobTests
{
    [Fact]
    public async Task ConfiguredClientStartsOnTheMainPage()
    {
        await using var shell = await Shell.StartAsync();
        var page = shell.Run("show");
        Assert.Contains("MainPage", page);
    }
}
