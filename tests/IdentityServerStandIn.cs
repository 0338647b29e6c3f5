/*
 * Starts the stand-in identity server (stubs/IdentityServer, built beside the tests) as its own
 * process on https://localhost:5444 with the tests' client id, waits for its discovery document,
 * and stops it afterwards. Its HTTPS needs the trusted development certificate (README).
 */
using System.Diagnostics;

namespace Lantenix.Common.AspNetCore.Tests;

public sealed class IdentityServerStandIn : IDisposable
{
  public const string Authority = "https://localhost:5444";
  public const string ClientSecret = "example-secret";
  private readonly Process _process;

  public IdentityServerStandIn()
  {
    // tests/bin/{configuration}/net10.0/ → the stand-in's output for the same configuration.
    var output = new DirectoryInfo(AppContext.BaseDirectory);
    var configuration = output.Parent!.Name;
    var project = Path.Combine(output.Parent!.Parent!.Parent!.Parent!.FullName, "stubs", "IdentityServer");
    _process = Process.Start(new ProcessStartInfo("dotnet")
    {
      ArgumentList = {Path.Combine(project, "bin", configuration, "net10.0", "IdentityServer.dll"), "--urls", Authority, "--Client:Id", "Tests"},
      WorkingDirectory = project
    })!;

    using var client = new HttpClient();
    var deadline = DateTime.UtcNow.AddSeconds(30);
    while (true)
    {
      try
      {
        client.GetStringAsync(Authority + "/.well-known/openid-configuration").GetAwaiter().GetResult();
        return;
      }
      catch (HttpRequestException) when (DateTime.UtcNow < deadline && !_process.HasExited)
      {
        Thread.Sleep(200);
      }
    }
  }

  public void Dispose()
  {
    _process.Kill(true);
    _process.Dispose();
  }
}
