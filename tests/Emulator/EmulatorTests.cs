/*
 * Covers the GoPxL emulator with xUnit tests. One test launches a real emulation executable on a
 * free loopback port and polls `ReadServiceInfo` until the pushed status reports `Running`.
 * Another checks that a stop request sent to an instance in `Error` is cleared within ten seconds.
 * The remaining tests check instance copying, URL validation in
 * `NetworkCommunication.IsValidAddress` and the size classes returned by
 * `FileManager.GetFileSize`.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GoPxLEmulator.Model;
using GoPxLNETCommon.Model;
using Xunit;

namespace Tests.Emulator
{
  public class EmulatorTests
  {
    [Fact]
    public void PushedStatusOfStartedEngineReachesRunningThroughReadServiceInfo()
    {
      // Binding to port 0 lets the system pick a free loopback port, which is then released so the
      // emulated process can bind it as its web port.
      var port = new TcpListener(IPAddress.Loopback, 0);
      port.Start();
      var webPort = ((IPEndPoint)port.LocalEndpoint).Port;
      port.Stop();
      var control = new EmulationControl(Path.GetTempPath(), false, false, false);
      var instance = new EmulationInstance
      {
        AppConfig = { Title = "test", ApplicationId = "emu-" + Guid.NewGuid(), WebPort = webPort, ControlPort = 4400 },
        AppType = "Test"
      };
      control.Start();
      control.StartCommunication(instance);
      // FileManager.Create cannot run here, so the arguments are written as GetCodedInstanceAppArguments would.
      var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GoPxLEmulation.exe");
      var args = $"--appid={instance.AppConfig.ApplicationId} --root={Path.GetTempPath()} --webport={webPort} --baseport=4400 --apptype=Test";
      var mono = Type.GetType("Mono.Runtime") != null;
      // Under Mono the executable cannot be started directly, so mono is run with the quoted exe
      // path placed before the arguments.
      var process = Process.Start(new ProcessStartInfo(mono ? "mono" : exe, mono ? $"\"{exe}\" {args}" : args) { UseShellExecute = false });
      try
      {
        // `ReadServiceInfo` takes the instance by `ref`, so a copy is polled in place of the
        // original.
        Instance copy = instance.CreateInstance(instance);
        // Polls at most 150 times at 100 ms, about 15 seconds, and stops early once the status is
        // `Running`.
        for (var i = 0; i < 150 && copy.Status != ServiceStatus.Running; i++)
        {
          Thread.Sleep(100);
          control.ReadServiceInfo(ref copy);
        }
        Assert.Equal(ServiceStatus.Running, copy.Status);
        Assert.True(copy.UpdateRunning);
      }
      finally
      {
        // Runs even when an assertion fails, so the child process and the control do not outlive
        // the test.
        process.Kill();
        control.Shutdown(false);
      }
    }

    [Fact]
    public void StopRequestThatAnInstanceInErrorNeverAnswersEndsAfterItsRetries()
    {
      var control = new EmulationControl(Path.GetTempPath(), false, false, false);
      var instance = new EmulationInstance { AppConfig = { Title = "test", ApplicationId = "emu-" + Guid.NewGuid() }, AppType = "Test" };
      // An instance in `Error` with a pending `Stop` request; the test passes only if that request
      // returns to `None` within 10000 ms.
      instance.Status = ServiceStatus.Error;
      instance.Request = ServiceRequest.Stop;
      control.Start();
      try
      {
        control.AddServiceInfoRequest(new List<Instance> { instance });
        Assert.True(SpinWait.SpinUntil(() => instance.Request == ServiceRequest.None, 10000));
      }
      finally
      {
        control.Shutdown(false);
      }
    }

    [Fact]
    public void CopyKeepsTheDescriptiveDetails()
    {
      var instance = new EmulationInstance { Description = "d", AppType = "t", OriginalAppId = "o", Version = new Version(1, 3), VirtualSensors = new List<string> { "s" } };
      var copy = (EmulationInstance)instance.CreateInstance(instance);
      // Comparing arrays checks all five fields in one assertion; `?[0]` turns a missing sensor
      // list into a failed comparison rather than an exception.
      Assert.Equal(new object[] { "d", "t", "o", new Version(1, 3), "s" }, new object[] { copy.Description, copy.AppType, copy.OriginalAppId, copy.Version, copy.VirtualSensors?[0] });
    }

    [Theory]
    [InlineData("http://127.0.0.1:8900/", true)]
    [InlineData("https://10.1.2.3/internalLog", true)]
    [InlineData("http://[::1]:8900/", true)]
    [InlineData("http://localhost:8900/", false)]
    [InlineData("ftp://127.0.0.1/", false)]
    [InlineData("127.0.0.1", false)]
    [InlineData(null, false)]
    public void IsValidAddressAcceptsOnlyHttpUrlsWithAnIpHost(string address, bool valid)
    {
      // Only `http` or `https` with a literal IPv4 or IPv6 host passes; `localhost`, `ftp`, a bare
      // address and null all fail.
      Assert.Equal(valid, NetworkCommunication.IsValidAddress(address));
    }

    [Theory]
    [InlineData(100L * 1024 * 1024, FileManager.FileSize.Mega)]
    [InlineData(100L * 1024 * 1024 + 1, FileManager.FileSize.Hundreds)]
    [InlineData(1024L * 1024 * 1024, FileManager.FileSize.Hundreds)]
    [InlineData(1024L * 1024 * 1024 + 1, FileManager.FileSize.Giga)]
    public void GetFileSizeClassesAroundHundredMegabytes(long size, FileManager.FileSize expected)
    {
      var file = Path.GetTempFileName();
      try
      {
        // Sets the file length directly, so no content has to be written.
        using (var stream = File.OpenWrite(file)) stream.SetLength(size);
        Assert.Equal(expected, FileManager.GetFileSize(file));
      }
      finally
      {
        File.Delete(file);
      }
    }
  }
}
