/*
 * Calls the DigitalIOs, Rules and Subscriptions resources directly, through subclasses that record
 * the status each override sets. It also checks the carousel, view and thin-client routes over
 * HTTP on the shared farm. The direct tests build their own farm and switch the static current
 * user with LicensedManager().UseUser, so each call's result and recorded status depend on that
 * user. OfflineDios replaces the repository to drive the failure statuses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Calrotor.BaseLibCS;
using Calrotor.MobileBridge.CalrotorAdapter;
using Calrotor.MobileBridge.WebService.Authorization;
using Calrotor.MobileBridge.WebService.DTO;
using Calrotor.MobileBridge.WebService.Resources;
using Xunit;

namespace Calrotor.MobileBridge.WebService.Tests
{
  [Collection("farm")]
  public class ResourceTests
  {
    private readonly Farm _farm;

    public ResourceTests(SharedFarm shared)
    {
      _farm = shared.Farm;
    }

    /// <summary>
    /// Each status setter only stores its code in Status, so a test reads the outcome of the last
    /// call without an HTTP response; the descriptions are dropped.
    /// </summary>
    private class RecordingDigitalIOs : DigitalIOs
    {
      public HttpStatusCode Status;

      public RecordingDigitalIOs(IDioRepository repository) : base(repository) { }

      protected override void SetStatusAsOk() { Status = HttpStatusCode.OK; }
      protected override void SetStatusAsAccepted() { Status = HttpStatusCode.Accepted; }
      protected override void SetStatusAsServiceUnavailable(string description) { Status = HttpStatusCode.ServiceUnavailable; }
      protected override void SetStatusAsInternalServerError(string description) { Status = HttpStatusCode.InternalServerError; }
      protected override void SetStatusAsNotFound(string description) { Status = HttpStatusCode.NotFound; }
      protected override void SetStatusAsForbidden(string description) { Status = HttpStatusCode.Forbidden; }
    }

    /// <summary>
    /// The same recording for Rules.
    /// </summary>
    private class RecordingRules : Rules
    {
      public HttpStatusCode Status;

      public RecordingRules(IRuleRepository repository) : base(repository) { }

      protected override void SetStatusAsOk() { Status = HttpStatusCode.OK; }
      protected override void SetStatusAsAccepted() { Status = HttpStatusCode.Accepted; }
      protected override void SetStatusAsServiceUnavailable(string description) { Status = HttpStatusCode.ServiceUnavailable; }
      protected override void SetStatusAsInternalServerError(string description) { Status = HttpStatusCode.InternalServerError; }
      protected override void SetStatusAsNotFound(string description) { Status = HttpStatusCode.NotFound; }
      protected override void SetStatusAsForbidden(string description) { Status = HttpStatusCode.Forbidden; }
    }

    /// <summary>
    /// Records the status of Subscriptions and, for Created, also the new subscription's id, which
    /// the later calls need.
    /// </summary>
    private class RecordingSubscriptions : Subscriptions
    {
      public HttpStatusCode Status;
      public string CreatedId;

      public RecordingSubscriptions(ICollection<ISubscriptionHandler> handlers) : base(handlers) { }

      protected override void SetStatusAsBadRequest(string message) { Status = HttpStatusCode.BadRequest; }
      protected override void SetStatusAsCreated(string subscriptionId) { Status = HttpStatusCode.Created; CreatedId = subscriptionId; }
      protected override void SetStatusAsOk() { Status = HttpStatusCode.OK; }
      protected override void SetStatusAsNotFound(string id) { Status = HttpStatusCode.NotFound; }
    }

    /// <summary>
    /// Every member throws NotAvailableException, so each DigitalIOs call goes down its failure
    /// path.
    /// </summary>
    private class OfflineDios : IDioRepository
    {
      public IEnumerable<IDigitalInput> GetAllDigitalInputs() { throw new NotAvailableException("farm offline"); }
      public IEnumerable<IDigitalOutput> GetAllDigitalOutputs() { throw new NotAvailableException("farm offline"); }
      public IDigitalOutput GetDigitalOutput(string id) { throw new NotAvailableException("farm offline"); }
    }

    [Fact]
    public void DigitalIOsListAndSwitchByRight()
    {
      using (var farm = new Farm())
      {
        var repository = farm.Container.DioRepository;
        var dios = new RecordingDigitalIOs(repository);

        // Guard sees only out-1 and may not change it. Activating it is refused with Forbidden and
        // leaves the output off.
        farm.LicensedManager().UseUser(Farm.Guard);
        var seen = dios.GetAllDigitalIO();
        Assert.Equal(HttpStatusCode.OK, dios.Status);
        Assert.Equal("out-1", seen.Single().Id);
        Assert.False(seen.Single().CanChange);
        dios.ActivateDigitalIO("out-1");
        Assert.Equal(HttpStatusCode.Forbidden, dios.Status);
        Assert.False(repository.GetDigitalOutput("out-1").Activated);

        farm.LicensedManager().UseUser(Farm.Chief);
        seen = dios.GetAllDigitalIO();
        // Chief sees the input and both outputs, each with its direction, and only the outputs
        // report CanChange.
        Assert.Equal(new[] { "in:in-1", "out:out-1", "out:out-2" }, seen.Select(d => d.Direction + ":" + d.Id));
        Assert.Equal(new[] { false, true, true }, seen.Select(d => d.CanChange));
        dios.ActivateDigitalIO("out-1");
        Assert.Equal(HttpStatusCode.Accepted, dios.Status);
        Assert.True(repository.GetDigitalOutput("out-1").Activated);
        dios.DeactivateDigitalIO("out-1");
        Assert.False(repository.GetDigitalOutput("out-1").Activated);
        // An id the repository does not know ends in NotFound.
        dios.ActivateDigitalIO("out-9");
        Assert.Equal(HttpStatusCode.NotFound, dios.Status);

        // The same NotAvailableException gives different statuses: listing returns null with
        // ServiceUnavailable, while activating ends in InternalServerError.
        var offline = new RecordingDigitalIOs(new OfflineDios());
        Assert.Null(offline.GetAllDigitalIO());
        Assert.Equal(HttpStatusCode.ServiceUnavailable, offline.Status);
        offline.ActivateDigitalIO("out-1");
        Assert.Equal(HttpStatusCode.InternalServerError, offline.Status);
        AuthorizationManager.ClearUser();
      }
    }

    [Fact]
    public void RulesListAndSwitchByRight()
    {
      using (var farm = new Farm())
      {
        var repository = farm.Container.RuleRepository;
        var rules = new RecordingRules(repository);

        farm.LicensedManager().UseUser(Farm.Guard);
        // Guard sees rule 7 alone, linked as /rules/ plus its id, without the right to change it.
        var seen = rules.GetAllRules().Single();
        Assert.Equal("7", seen.Id);
        Assert.Equal("/rules/7", seen.Link);
        Assert.False(seen.CanChange);
        // A refused deactivation leaves rule 7 active.
        rules.DeactivateRule("7");
        Assert.Equal(HttpStatusCode.Forbidden, rules.Status);
        Assert.True(repository.GetRule("7").Activated);

        farm.LicensedManager().UseUser(Farm.Chief);
        Assert.Equal(new[] { "7", "8" }, rules.GetAllRules().Select(r => r.Id));
        rules.ActivateRule("8");
        Assert.Equal(HttpStatusCode.Accepted, rules.Status);
        Assert.True(repository.GetRule("8").Activated);
        rules.ActivateRule("99");
        Assert.Equal(HttpStatusCode.NotFound, rules.Status);
        AuthorizationManager.ClearUser();
      }
    }

    [Fact]
    public void CarouselsViewsAndThinClientsAnswerOverHttp()
    {
      using (var client = _farm.Client())
      {
        // Requests from Farm.Client, sent with User-Agent TestAgent, get the farm's carousels and
        // views.
        var carousels = client.GetStringAsync("/carousels/").Result;
        Assert.Contains("\"Name\":\"All cameras\"", carousels);
        Assert.Contains("\"IntervalSec\":15", carousels);
        Assert.Contains("\"ViewData\":\"2x1\"", client.GetStringAsync("/views/").Result);
        // Each thin-client id answers a JSON boolean: true for tc-1, false for tc-2.
        Assert.Equal("true", client.GetStringAsync("/thinClients/tc-1").Result);
        Assert.Equal("false", client.GetStringAsync("/thinClients/tc-2").Result);

        var viewChanged = client.PutAsync("/thinClients/tc-2/viewChanged", new StringContent("null", Encoding.UTF8, "text/plain")).Result;
        Assert.Equal(HttpStatusCode.OK, viewChanged.StatusCode);
        // One viewChanged PUT counts as one update. The check further down still expects 1, so
        // nothing else on the shared farm may notify tc-2.
        Assert.Equal(1, ((FarmThinClients) _farm.Container.ThinClientUpdater).UpdateCount("tc-2"));
      }
      // This client differs from Farm.Client only in its User-Agent and handler. It gets empty
      // lists, and its PUTs, whose results go unchecked, change neither the update count nor the
      // connection status.
      using (var stranger = new HttpClient { BaseAddress = _farm.BaseUri })
      {
        stranger.DefaultRequestHeaders.UserAgent.ParseAdd("Stranger/1.0");
        Assert.Equal("[]", stranger.GetStringAsync("/carousels/").Result);
        Assert.Equal("[]", stranger.GetStringAsync("/views/").Result);
        stranger.PutAsync("/thinClients/tc-2/viewChanged", new StringContent("null", Encoding.UTF8, "text/plain")).Wait();
        stranger.PutAsync("/thinClients/tc-2/connectionStatus", new StringContent("true", Encoding.UTF8, "text/plain")).Wait();
        Assert.Equal(1, ((FarmThinClients) _farm.Container.ThinClientUpdater).UpdateCount("tc-2"));
        Assert.Null(((FarmThinClients) _farm.Container.ThinClientUpdater).IsConnected("tc-2"));
      }
    }

    [Fact]
    public void SubscriptionsAreCreatedUpdatedAndDeletedByTheirHandler()
    {
      // A fresh PushNotificationService rather than the farm's, so its Subscriptions start empty
      // and the final Assert.Empty holds.
      var push = new PushNotificationService("push");
      var subscriptions = new RecordingSubscriptions(new ISubscriptionHandler[] { push });

      // push is the name the handler was built with, so Created carries the new id; pager, below,
      // matches no handler and gets BadRequest.
      subscriptions.CreateSubscription(new SubscriptionDTO { ClientId = "phone-1", ServiceId = "push", Events = new[] { "alarm" } });
      Assert.Equal(HttpStatusCode.Created, subscriptions.Status);
      var id = subscriptions.CreatedId;
      Assert.Equal("phone-1", push.Subscriptions[id].ClientId);

      subscriptions.CreateSubscription(new SubscriptionDTO { ClientId = "phone-1", ServiceId = "pager" });
      Assert.Equal(HttpStatusCode.BadRequest, subscriptions.Status);

      // An update replaces the Events list, while an unknown id gets NotFound.
      subscriptions.UpdateSubscription(id, new SubscriptionDTO { Events = new[] { "plate" } });
      Assert.Equal(HttpStatusCode.OK, subscriptions.Status);
      Assert.Equal(new[] { "plate" }, push.Subscriptions[id].Events);
      subscriptions.UpdateSubscription("unknown", new SubscriptionDTO());
      Assert.Equal(HttpStatusCode.NotFound, subscriptions.Status);

      subscriptions.DeleteSubscription(id);
      Assert.Equal(HttpStatusCode.OK, subscriptions.Status);
      Assert.Empty(push.Subscriptions);
      // Deleting the same id a second time gives NotFound.
      subscriptions.DeleteSubscription(id);
      Assert.Equal(HttpStatusCode.NotFound, subscriptions.Status);
    }
  }
}
