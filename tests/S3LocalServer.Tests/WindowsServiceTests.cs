/*
 * Checks WindowsService's command-line helpers: a line built from a program and a port gives both
 * back, and a line with no port flag, port 0, port 70000 or a misspelled flag gives no port while
 * still giving the program.
 */
using S3LocalServer.Infrastructure;

namespace S3LocalServer.Tests;

public sealed class WindowsServiceTests
{
    [Theory]
    [InlineData(@"C:\Program Files\Rennono S3 Gateway\S3LocalServer.exe", 9493)]
    public void The_registered_command_line_gives_back_its_program_and_port(string program, int port)
    {
        // The program path holds spaces, so a round trip shows the line keeps it whole.
        var line = WindowsService.CommandLine(program, port);
        Assert.Equal(program, WindowsService.ProgramOf(line));
        Assert.Equal(port, WindowsService.PortOf(line));
    }

    [Theory]
    [InlineData(null)]
    [InlineData(@"C:\Gateway\S3LocalServer.exe --service")]
    [InlineData(@"C:\Gateway\S3LocalServer.exe --service --port 0")]
    [InlineData(@"C:\Gateway\S3LocalServer.exe --service --port 70000")]
    [InlineData(@"C:\Gateway\S3LocalServer.exe --service --portal 80")]
    public void A_command_line_without_a_usable_port_has_none(string? line)
    {
        Assert.Null(WindowsService.PortOf(line));
        if (line is not null) Assert.Equal(@"C:\Gateway\S3LocalServer.exe", WindowsService.ProgramOf(line));
    }

    [Fact]
    public void Off_windows_there_is_no_service_and_no_install_folder()
    {
        // On Windows the test returns at once and checks nothing.
        if (OperatingSystem.IsWindows()) return;
        var product = new ProductDescriptor("BrinoLix", "Rennono S3 Gateway", "Serves.", "tokens", @"Software\Rennono", 9493);
        Assert.Same(ServiceStatus.None, WindowsService.Status(product));
        Assert.False(WindowsService.RunsFromInstallFolder(product));
    }
}
