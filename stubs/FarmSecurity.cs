// Stand-in for the farm's server: its users, their passwords and their rights, as the data file gives them.
using System.Collections.Generic;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.Linq;
using System.Security.Principal;
using SecurityLib;

namespace Calrotor.MobileBridge.CalrotorAdapter
{
  /// <summary>
  /// The farm as a security object, and the resolvers of alarm, DIO and rule rights.
  /// </summary>
  public class FarmSecurity : ISecurityObject, IAlarmClaimResolver, IDioClaimResolver, IRuleClaimResolver
  {
    private readonly List<UserData> _users;

    public FarmSecurity(List<UserData> users)
    {
      _users = users;
    }

    /// <returns>the names of the rights the user holds on that item of that kind (camera, alarm, dio, rule, farm)</returns>
    public IEnumerable<string> Rights(string user, string on, string item)
    {
      return _users
        .Where(u => u.Name == user)
        .SelectMany(u => u.Rights)
        .Where(right => right.On == on && (right.Item == "*" || right.Item == item))
        .SelectMany(right => right.Names.Split(','))
        .Select(name => name.Trim())
        .Distinct()
        .ToList();
    }

    public IEnumerable<string> GetRights(string user)
    {
      return Rights(user, "farm", "*");
    }

    public bool CanViewAlarm(IIdentity identity, ICamera camera)
    {
      return Rights(identity.Name, "alarm", camera.Id).Contains("view-alarm");
    }

    public bool CanAcknowledgeAlarm(IIdentity identity, ICamera camera)
    {
      return Rights(identity.Name, "alarm", camera.Id).Contains("ack-alarm");
    }

    public bool CanCommentOnAlarm(IIdentity identity, ICamera camera)
    {
      return Rights(identity.Name, "alarm", camera.Id).Contains("comment-alarm");
    }

    public IEnumerable<string> GetRights(IIdentity identity, IDioAbstract dio)
    {
      return Rights(identity.Name, "dio", dio.Id);
    }

    public IEnumerable<string> GetRights(IIdentity identity, IRule rule)
    {
      return Rights(identity.Name, "rule", rule.Id);
    }
  }

  /// <summary>
  /// Accepts each user of the data file with that user's own password.
  /// </summary>
  public class FarmAuthenticator : UserNamePasswordValidator
  {
    private readonly List<UserData> _users;

    public FarmAuthenticator(List<UserData> users)
    {
      _users = users;
    }

    public override void Validate(string userName, string password)
    {
      if (!_users.Any(u => u.Name == userName && u.Password == password))
        throw new SecurityTokenException("Unknown user or wrong password");
    }
  }

  /// <summary>
  /// The farm's licence server: this stand-in always refuses.
  /// </summary>
  public class FarmLicense : ILicense
  {
    public bool CanServiceRequest()
    {
      return false;
    }
  }
}
