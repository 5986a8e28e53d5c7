using Microsoft.Extensions.Logging.Abstractions;
using Prireto.Common.Network.Domain;
using Prireto.Common.Network.Interfaces;
using Prireto.Common.Network.Scp;
using Prireto.Common.Network.Ssh;

namespace Prireto.Evnolia.Tests;

/// <summary>
/// The network library against the device stand-in of stubs/start-services.sh: sshd on 127.0.0.1:2222 whose commands are
/// answered from stubs/device/answers and whose SCP stays in /tmp/evnolia-device.
/// </summary>
[Collection(HostCollection.Name)]
public class NetworkTests(HostFixture host)
{
    private const string DeviceSandbox = "/tmp/evnolia-device";

    private static NetworkClientCredentials Device() => new()
    {
        Name = "Connect to the device stand-in",
        Host = "127.0.0.2",
        Port = 2222,
        UserName = "device",
        Password = "device",
        Timeout = 10
    };

    private static List<KeyValuePair<string, string>> ShellCommand(string command) =>
    [
        new("SshCommandType", "RunShellCmdAndWait"),
        new("ShellCommand", command),
        new("WorkingDirectory", "/nc"),
        new("TimeOutSeconds", "20"),
        new("IdleTimeoutSeconds", "0"),
        new("NeedRealtimeDisplay", "true"),
        new("WriteToFile", "true"),
        new("ReturnResult", "true"),
        new("FilePath", "")
    ];

    [Fact]
    public async Task Shell_command_returns_the_device_answer()
    {
        var connect = SshClientConnector.Connect(Device(), NullLogger.Instance);
        Assert.True(connect.IsSuccess, connect.Message);
        using var client = connect.Value;

        var command = host.Get<INetworkCommandFactory>().Build(Device(), "Fetch IP Cam config", ShellCommand("cat /opt/mnp/config/ipcamConfig.json"));
        var response = await Assert.IsType<SshRunShellCmdAndWaitCommand>(command).ExecuteAsync(client);

        Assert.True(response.Success, response.Message);
        Assert.Contains("\"name\":\"cam1\"", response.Content);
    }

    [Fact]
    public void Unknown_command_fails_with_the_device_message()
    {
        var command = host.Get<INetworkCommandFactory>().Build(Device(), "Unknown", ShellCommand("reboot now"));

        var response = Assert.IsType<SshRunShellCmdAndWaitCommand>(command).Execute();

        Assert.False(response.Success);
        Assert.Contains("no recorded answer", response.Message);
    }

    [Fact]
    public void Scp_upload_then_download_gives_the_same_file_renamed()
    {
        var id = Guid.NewGuid().ToString("N");
        var remoteDirectory = $"/evnolia-tests/{id}";
        var localSource = Directory.CreateTempSubdirectory("evnolia-scp-up-").FullName;
        var localTarget = Path.Combine(Path.GetTempPath(), $"evnolia-scp-down-{id}");
        try
        {
            File.WriteAllText(Path.Combine(localSource, "ntpupdate.sh"), "#!/bin/sh\necho ntp " + id + "\n");
            var factory = host.Get<INetworkCommandFactory>();

            var upload = factory.Build(Device(), "UploadNtpUpdateScript",
                [new("ScpCommandRequestType", "CopyLocalFiles"), new("SourceDirectory", localSource), new("TargetDirectory", remoteDirectory), new("NeedRealtimeDisplay", "true")]);
            var uploadResponse = Assert.IsType<ScpCopyLocalFilesCommand>(upload).Execute();
            Assert.True(uploadResponse.Success, uploadResponse.Message);

            var download = factory.Build(Device(), "Download",
                [new("ScpCommandRequestType", "Download"), new("SourceDirectory", remoteDirectory), new("TargetDirectory", localTarget),
                 new("SourceFiles", "ntpupdate.sh"), new("LastFileIndex", "3")]);
            var progress = new RecordedProgress();
            var downloadResponse = Assert.IsType<ScpCopyRemoteFilesCommand>(download).ExecuteWithProgress(progress, name => "copy-" + name);

            Assert.True(downloadResponse.Success, downloadResponse.Message);
            Assert.Equal(File.ReadAllText(Path.Combine(localSource, "ntpupdate.sh")), File.ReadAllText(Path.Combine(localTarget, "copy-ntpupdate.sh")));
            Assert.Equal([4], progress.Values);
        }
        finally
        {
            Directory.Delete(localSource, true);
            if (Directory.Exists(localTarget)) Directory.Delete(localTarget, true);
            if (Directory.Exists(DeviceSandbox + remoteDirectory)) Directory.Delete(DeviceSandbox + remoteDirectory, true);
        }
    }

    private sealed class RecordedProgress : IProgress<int>
    {
        public List<int> Values { get; } = [];
        public void Report(int value) => Values.Add(value);
    }
}
