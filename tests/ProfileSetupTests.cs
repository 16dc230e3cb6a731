using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

public class ProfileSetupTests : IDisposable {
    private const string Policy = "connection_mode=id\r\nenable_autostart=false\r\nenable_daemon=false\r\nenable_self_hosted=false\r\n" +
        "ip_direct_only=false\r\nlanguage=1\r\nlast_presented_release=v1.7.9-1-20261209\r\nportable_service_prompt_suppressed=true\r\n";
    private readonly string directory = Directory.CreateTempSubdirectory().FullName;
    private string Data(string name) => Path.Combine(directory, "data", name);

    public void Dispose() => Directory.Delete(directory, true);

    // Runs the built program as a user does and returns its exit code.
    private static int Run(params string[] args) {
        using var process = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "ProfileSetup"), args));
        process.WaitForExit();
        return process.ExitCode;
    }

    private string[] DataFiles() => Directory.GetFiles(Path.Combine(directory, "data")).Select(Path.GetFileName).Order().ToArray();

    [Fact]
    public void RunningIsTenOnlyForThePathOfTheRunningProgram() {
        // A copy of sleep under the watched program's process name stands in for it.
        string program = Path.Combine(directory, "CrossDesk");
        File.Copy("/bin/sleep", program);
        using var standIn = Process.Start(program, "60");
        try {
            Assert.Equal(10, Run("--running", program));
            Assert.Equal(0, Run("--running", Path.Combine(directory, "Other")));
        } finally {
            standIn.Kill();
            standIn.WaitForExit();
        }
    }

    [Fact]
    public void WrongArgumentsGiveTwenty() {
        Assert.Equal(20, Run());
        Assert.Equal(20, Run("--unknown", directory));
    }

    [Fact]
    public void PrepareWritesThePolicyAndTheProfileOnce() {
        Assert.Equal(0, Run("--prepare", directory));
        Assert.Equal(Encoding.UTF8.GetBytes("\r\n[Settings]\r\n" + Policy), File.ReadAllBytes(Data("config.ini")));
        byte[] profile = File.ReadAllBytes(Data("secure_cache_v3.enc"));
        Assert.Equal(448, profile.Length);
        Assert.Equal(0x33444358u, BitConverter.ToUInt32(profile, 0));
        Assert.Equal(3u, BitConverter.ToUInt32(profile, 4));
        uint hash = 2166136261u;
        for (int i = 0; i < 444; i++) hash = (hash ^ profile[i]) * 16777619u;
        Assert.Equal(hash, BitConverter.ToUInt32(profile, 444));
        Assert.Equal(new[] {"config.ini", "secure_cache_v3.enc"}, DataFiles());

        Assert.Equal(0, Run("--prepare", directory));
        Assert.Equal(profile, File.ReadAllBytes(Data("secure_cache_v3.enc")));
    }

    [Fact]
    public void PrepareMergesThePolicyIntoAnExistingSettingsSection() {
        Directory.CreateDirectory(Path.Combine(directory, "data"));
        File.WriteAllText(Data("config.ini"), "[General]\nname=x\n[Settings]\nLanguage=2\n; comment\nother=1\nlanguage=3\n[After]\nk=v", new UTF8Encoding(true));
        File.WriteAllBytes(Data("secure_cache_old.enc"), new byte[] {1});
        Assert.Equal(0, Run("--prepare", directory));
        string rest = string.Concat(Policy.Split("\r\n").Where(line => line.Length > 0 && !line.StartsWith("language=")).Select(line => line + "\r\n"));
        Assert.Equal(new byte[] {239, 187, 191}.Concat(Encoding.UTF8.GetBytes(
            "[General]\r\nname=x\r\n[Settings]\r\nlanguage=1\r\n; comment\r\nother=1\r\n" + rest + "[After]\r\nk=v\r\n")), File.ReadAllBytes(Data("config.ini")));
        Assert.Equal(new[] {"config.ini", "secure_cache_old.enc"}, DataFiles());
    }

    [Fact]
    public void PrepareCompletesASettingsSectionThatEndsTheFile() {
        Directory.CreateDirectory(Path.Combine(directory, "data"));
        File.WriteAllText(Data("config.ini"), "[settings]\n");
        Assert.Equal(0, Run("--prepare", directory));
        Assert.Equal("[settings]\r\n" + Policy, File.ReadAllText(Data("config.ini")));
    }

    [Fact]
    public void PrepareFailuresLeaveTheSettingsAsTheyWere() {
        Directory.CreateDirectory(Path.Combine(directory, "data"));
        byte[] invalid = {(byte)'[', (byte)'S', (byte)']', (byte)'\n', 0xFF, (byte)'\n'};
        File.WriteAllBytes(Data("config.ini"), invalid);
        Assert.Equal(21, Run("--prepare", directory));
        Assert.Equal(invalid, File.ReadAllBytes(Data("config.ini")));

        // A folder in the settings file's place cannot be replaced, and no temporary file is left.
        File.Delete(Data("config.ini"));
        Directory.CreateDirectory(Data("config.ini"));
        Assert.Equal(25, Run("--prepare", directory));
        Assert.Equal(new string[0], DataFiles());
    }
}
