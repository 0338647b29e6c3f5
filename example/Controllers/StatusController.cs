/*
 * One versioned controller: its GET answers a record with an enum and a type whose method names
 * the API document lists as a string enum; applicationroles lets in only users whose user roles
 * give the application role write, and answers their application roles.
 */
using Lantenix.Common.AspNetCore;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Example.Controllers;

public enum Mood
{
  Calm,
  Busy
}

[WantMyMethodNamesExportedAsEnum]
public class Actions
{
  public void Start()
  {
  }

  public void Stop()
  {
  }
}

public record Status(Mood Mood, Actions Actions);

[ApiController]
[Route("api/{version:apiVersion}/status")]
public class StatusController : ControllerBase
{
  [HttpGet]
  public Status Get() => new(Mood.Calm, new Actions());

  [HttpPost]
  public Status Post(Status status) => status;

  [Authorize(Roles = "write")]
  [HttpGet("applicationroles")]
  public IEnumerable<string> ApplicationRoles() => User.FindAll("role").Select(claim => claim.Value);
}
