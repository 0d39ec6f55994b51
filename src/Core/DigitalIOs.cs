using System;
using System.Collections.Generic;
using System.Security.Principal;

namespace Calrotor.MobileBridge
{
  public interface IDioAbstract
  {
    string Id { get; }
    string DeviceId { get; }
    string Name { get; }
    bool Activated { get; }
  }

  public interface IDigitalInput : IDioAbstract
  {
  }

  public interface IDigitalOutput : IDioAbstract
  {
    void Activate();
    void Deactivate();
  }

  public interface IDioRepository
  {
    IEnumerable<IDigitalInput> GetAllDigitalInputs();
    IEnumerable<IDigitalOutput> GetAllDigitalOutputs();

    /// <exception cref="DigitalOutputNotFoundException">no output has that id</exception>
    IDigitalOutput GetDigitalOutput(string id);
  }

  public interface IDioClaimResolver
  {
    /// <returns>the names of the rights the identity holds on the input or output</returns>
    IEnumerable<string> GetRights(IIdentity identity, IDioAbstract dio);
  }

  public class DigitalOutputNotFoundException : Exception
  {
    public DigitalOutputNotFoundException(string message) : base(message) { }
  }

  public interface IRule
  {
    string Id { get; }
    string Name { get; }
    bool Activated { get; }
    void Activate();
    void Deactivate();
  }

  public interface IRuleRepository
  {
    IEnumerable<IRule> GetAllRules();

    /// <exception cref="DigitalOutputNotFoundException">no rule has that id (Rules catches this one)</exception>
    IRule GetRule(string id);
  }

  public interface IRuleClaimResolver
  {
    /// <returns>the names of the rights the identity holds on the rule</returns>
    IEnumerable<string> GetRights(IIdentity identity, IRule rule);
  }
}
